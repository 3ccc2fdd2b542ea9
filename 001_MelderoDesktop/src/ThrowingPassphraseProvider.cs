namespace Meldero.Desktop;

using Meldero.Engine.Security;

/// <summary>
/// Placeholder passphrase provider that fails loudly whenever a passphrase is requested.
/// </summary>
public sealed class ThrowingPassphraseProvider : ISecretPassphraseProvider
{
    /// <summary>
    /// Throws synchronously when called rather than returning a faulted task; the token is never
    /// checked.
    /// </summary>
    public Task<string> GetPassphraseAsync(CancellationToken ct) =>
        throw new InvalidOperationException(
            "A secret-store passphrase is required; the passphrase UI (T19) is not yet wired.");
}
