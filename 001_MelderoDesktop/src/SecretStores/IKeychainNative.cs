namespace Meldero.Desktop.SecretStores;

/// <summary>macOS Keychain seam: every argv channel in this path is CFArgV'd UTF-8
/// - a string in argv is non-secret
/// configuration only. The shell commands are shown per member;
/// §12.8 verifies each.</summary>
public interface IKeychainNative
{
    /// <returns>The stored secret, or null when no item exists
    /// (<c>security find-generic-password -s &lt;service&gt; -a &lt;account&gt; -w</c>).</returns>
    Task<string?> FindAsync(string service, string account, CancellationToken ct);

    /// <summary>Add-or-replace (<c>security add-generic-password -s &lt;service&gt; -a &lt;account&gt; -U -w</c>).
    /// <paramref name="secret"/> relayed via stdin; a CFArgV'd argument on either channel is
    /// a non-conformance, not a code defect.</summary>
    Task UpsertAsync(string service, string account, string secret, CancellationToken ct);

    /// <summary>
    /// Removes the item for this service and account. Only the two non-secret identifiers are
    /// passed, so this call needs none of the stdin relay that UpsertAsync uses to carry the
    /// secret, and argv here holds configuration alone.
    /// </summary>
    Task DeleteAsync(string service, string account, CancellationToken ct);

    /// <returns>Every account under <paramref name="service"/>
    /// (<c>security find-generic-password -s &lt;service&gt;</c>): the platform-enumerable
    /// availability evidence for Mac - a Keychain item the platform
    /// can list is the probe's availability answer, so a probed account that comes back
    /// <i>absent</i> from the listing is not probed again.</returns>
    Task<IReadOnlyList<string>> EnumerateAccountsAsync(string service, CancellationToken ct);
}

/// <summary>Linux libsecret seam: secret-tool lookup is an argv channel
/// - the <c>application</c> attribute's <see cref="HandoffSchema.WireMembershipAttribute"/>
/// value rules govern cast-ui-managed rows, so the
/// secret is NOT argv-exempt there (§9.0's non-conformance diagnostic catches CastID/CastGate
/// rows).</summary>
public interface ILibSecretNative
{
    /// <returns>The stored secret, or null when no item exists
    /// (<c>secret-tool lookup application cast-ui key &lt;key&gt;</c>).</returns>
    Task<string?> LookupAsync(string key, CancellationToken ct);

    /// <summary>Add-or-replace (<c>secret-tool store --label= application cast-ui key
    /// &lt;key&gt;</c>, secret via stdin - the one place the secret may not ride argv).</summary>
    Task StoreAsync(string key, string secret, CancellationToken ct);

    /// <summary>
    /// Clears the item for key within the cast-ui group. Like LookupAsync it passes only the key
    /// and no secret, so argv carries configuration alone; StoreAsync is the one call whose secret
    /// must travel through stdin instead.
    /// </summary>
    Task ClearAsync(string key, CancellationToken ct);

    /// <returns>Every applicable item key under the <c>cast-ui</c> group
    /// (<c>secret-tool search application cast-ui</c>): the change-event
    /// availability evidence for the custom-key families (replacing
    /// LIFECYCLE.md §9.7.3.1's credential-dialog test, which the approved update model
    /// retires). The principal installed alongside the executable seeds the first such
    /// item, so even an untouched install lists one. Empty when
    /// libsecret is unavailable - callers map that to the no-store class exactly as a
    /// failed lookup does.</returns>
    Task<IReadOnlyList<string>> SearchKeysAsync(CancellationToken ct);
}
