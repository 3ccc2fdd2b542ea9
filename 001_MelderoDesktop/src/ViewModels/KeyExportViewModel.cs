using System.Collections.ObjectModel;
using Meldero.Build;
using Meldero.Desktop.SecretStores;
using Meldero.Desktop.Settings;
using Meldero.Engine.Connectors.Registry;
using CommunityToolkit.Mvvm.ComponentModel;
using static Meldero.Desktop.Localisation.StringTranslate;

namespace Meldero.Desktop.ViewModels;

/// <summary>
/// Represents a single provider's eligibility in the Export My Keys fieldset.
/// Used by <see cref="KeyExportViewModel.Providers"/>.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class KeyExportProviderChoice : ObservableObject
{
    /// <summary>
    /// All three strings are required; null throws.
    /// </summary>
    public KeyExportProviderChoice(string providerId, string displayName, string secretKey)
    {
        ProviderId = providerId ?? throw new ArgumentNullException(nameof(providerId));
        DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
        SecretKey = secretKey ?? throw new ArgumentNullException(nameof(secretKey));
    }

    public string ProviderId { get; }
    public string DisplayName { get; }
    public string SecretKey { get; }

    /// <summary>True when the provider is selected for export.</summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>True when the re-export lock prevents selection.</summary>
    [ObservableProperty]
    private bool _isLocked;

    /// <summary>True when the provider has an eligible, exportable key right now.</summary>
    [ObservableProperty]
    private bool _canSelect = true;
}

/// <summary>
/// <see cref="KeyExportViewModel"/> — the Settings "Export My Keys" fieldset view-model.
/// It orchestrates the export of the user's eligible API keys into a
/// passphrase-encrypted <c>.castkeys</c> container.
///
/// **No key material is exposed to the UI.** The collection of keys and encryption
/// are performed through <see cref="ISecretStore"/> and
/// <see cref="KeyPortabilityService"/>. Only status strings, date/time, and provider
/// display names are bound.
///
/// Two delivery modes are supported: saving to a file and copying to the clipboard.
/// Providers whose re-export lock is active (<see cref="KeyExportProviderChoice.IsLocked"/>)
/// cannot be selected.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class KeyExportViewModel : ObservableObject
{
    /// <summary>The file calls <see cref="StringTranslate.Tr"/> in its static form, which <c>using static</c> does not give an extension method.</summary>
    private static string Tr(string english, params object?[] args) => english.Tr(args);

    private readonly ISecretStore _secrets;
    private readonly IReExportLockStore _locks;
    private readonly KeyPortabilityService _portability;
    private readonly IKeyFilePicker _filePicker;
    private readonly IKeyClipboard _clipboard;
    private readonly Func<DateTimeOffset> _now;

    public KeyExportViewModel(
        ISecretStore secrets,
        IReExportLockStore locks,
        KeyPortabilityService portability,
        IKeyFilePicker filePicker,
        IKeyClipboard clipboard,
        IReadOnlyList<KeyExportProviderChoice> providers,
        Func<DateTimeOffset>? now = null)
    {
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        _locks = locks ?? throw new ArgumentNullException(nameof(locks));
        _portability = portability ?? throw new ArgumentNullException(nameof(portability));
        _filePicker = filePicker ?? throw new ArgumentNullException(nameof(filePicker));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        ArgumentNullException.ThrowIfNull(providers);
        // Clock is injectable for tests; it defaults to UTC now.
        _now = now ?? (() => DateTimeOffset.UtcNow);

        // Copies the given list; later changes to that list are not seen here.
        Providers = new ObservableCollection<KeyExportProviderChoice>(providers);

        // One clock read, so both bounds and the default share an instant: now 10:00 gives
        // MinExpiry 10:15 and default expiry 10:00 next day.
        var now0 = _now();
        MinExpiry = now0.AddMinutes(MinExpiryMinutes);
        MaxExpiry = now0.AddYears(1);

        // Default the expiry to one day from now — comfortably past the
        // 15-minute floor, so export works immediately.
        var defaultExpiry = now0.AddDays(1);
        // Backing fields are set directly, so no change notifications fire during construction.
        _expiryDate = defaultExpiry;
        // Expiry recombines this time with ExpiryDate's date and offset; sub-second parts are
        // dropped there.
        _expiryTime = defaultExpiry.TimeOfDay;
    }

    /// <summary>Eligible-provider collection bound to the checkbox fieldset.</summary>
    public ObservableCollection<KeyExportProviderChoice> Providers { get; }

    /// <summary>The expiry, composed from the bound date and time.</summary>
    public DateTimeOffset Expiry => new DateTimeOffset(
        ExpiryDate.Year, ExpiryDate.Month, ExpiryDate.Day,
        ExpiryTime.Hours, ExpiryTime.Minutes, ExpiryTime.Seconds,
        ExpiryDate.Offset);

    /// <summary>Minimum distance of the expiry from now, in minutes.</summary>
    public const int MinExpiryMinutes = 15;
    /// <summary>Earliest selectable expiry: at least <see cref="MinExpiryMinutes"/> from now.</summary>
    public DateTimeOffset MinExpiry { get; }
    /// <summary>Latest selectable expiry: within one year.</summary>
    public DateTimeOffset MaxExpiry { get; }

    /// <summary>True when the passphrase is empty — the export no-passphrase warning.</summary>
    public bool ShowNoPassphraseWarning => string.IsNullOrEmpty(Passphrase);

    /// <summary>True when the passphrase and its confirmation are identical.</summary>
    public bool PassphrasesMatch =>
        string.Equals(Passphrase, ConfirmPassphrase, StringComparison.Ordinal);

    [ObservableProperty]
    private string _passphrase = string.Empty;

    /// <summary>Passphrase confirmation — required, before export proceeds.</summary>
    [ObservableProperty]
    private string _confirmPassphrase = string.Empty;

    /// <summary>When false the container has no expiry.</summary>
    [ObservableProperty]
    private bool _useExpiry = true;

    /// <summary>Expiry date component (date + offset). Combined with <see cref="ExpiryTime"/> in <see cref="Expiry"/>.</summary>
    [ObservableProperty]
    private DateTimeOffset _expiryDate;

    /// <summary>Expiry time-of-day component. Combined with <see cref="ExpiryDate"/> in <see cref="Expiry"/>.</summary>
    [ObservableProperty]
    private TimeSpan _expiryTime;

    /// <summary>
    /// When true the container is marked re-export-locked, preventing the recipient
    /// from re-exporting the key(s).
    /// </summary>
    [ObservableProperty]
    private bool _disableReExport;

    /// <summary>Status line shown after each export action (file save, copy to clipboard).</summary>
    [ObservableProperty]
    private string? _status;

    partial void OnPassphraseChanged(string value) => OnPropertyChanged(nameof(ShowNoPassphraseWarning));

    partial void OnConfirmPassphraseChanged(string value) => OnPropertyChanged(nameof(PassphrasesMatch));

    /// <summary>
    /// Expiry is computed from both parts, so either part's change re-raises it.
    /// </summary>
    partial void OnExpiryDateChanged(DateTimeOffset value) => OnPropertyChanged(nameof(Expiry));

    partial void OnExpiryTimeChanged(TimeSpan value) => OnPropertyChanged(nameof(Expiry));

    private async Task<byte[]?> BuildContainerAsync(CancellationToken ct)
    {
        // Two empty entries match, so an empty passphrase passes; ShowNoPassphraseWarning only
        // warns.
        if (!PassphrasesMatch)
        {
            Status = Tr("The passphrase entries do not match.");
            return null;
        }

        if (UseExpiry)
        {
            // Bounds are rechecked against the current time, not the construction-time
            // MinExpiry/MaxExpiry: at 10:00 an expiry of 10:10 is rejected.
            var now = _now();
            if (Expiry < now.AddMinutes(MinExpiryMinutes))
            {
                Status = Tr("The expiry must be at least {0} minutes from now.", MinExpiryMinutes);
                return null;
            }
            // Both bounds are inclusive: exactly fifteen minutes or exactly one year passes.
            if (Expiry > now.AddYears(1))
            {
                Status = Tr("The expiry must be within one year from now.");
                return null;
            }
        }

        // A selected provider that can no longer be selected is left out.
        var selected = Providers.Where(p => p is { IsSelected: true, CanSelect: true }).ToList();
        if (selected.Count == 0)
        {
            Status = Tr("Select at least one provider to export.");
            return null;
        }

        var items = new List<KeyExportItem>(selected.Count);
        foreach (var choice in selected)
        {
            // Keys are read again at export time; null or empty ones are skipped, and export
            // proceeds with the rest.
            var key = await _secrets.ReadAsync(choice.SecretKey, ct).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(key))
            {
                items.Add(new KeyExportItem(choice.SecretKey, key));
            }
        }

        if (items.Count == 0)
        {
            Status = Tr("None of the selected providers have a stored key to export.");
            return null;
        }

        // CreatedAt reads the clock again; ExpiresAt is null when expiry is off.
        var payload = new KeyExportPayload
        {
            CreatedAt = _now(),
            ExpiresAt = UseExpiry ? Expiry : null,
            ReExportLocked = DisableReExport,
            Items = items
        };

        // Each early null above has already set Status; callers rely on that.
        return _portability.Export(payload, Passphrase);
    }

    /// <summary>Builds the container and asks the user for a location to save it.</summary>
    public async Task<string?> ExportToFileAsync(CancellationToken ct = default)
    {
        var container = await BuildContainerAsync(ct).ConfigureAwait(false);
        // Status was set by BuildContainerAsync, so it is not overwritten here.
        if (container is null)
        {
            return null;
        }

        // A null path means the save dialog was cancelled.
        var path = await _filePicker.SaveCastKeysAsync(container, "meldero-keys.castkeys", ct).ConfigureAwait(false);
        Status = path is null
            ? Tr("Export cancelled.")
            : Tr("Exported to {0}.", path);
        return path;
    }

    /// <summary>Builds the container and copies it to the clipboard as text.</summary>
    public async Task<bool> ExportToClipboardAsync(CancellationToken ct = default)
    {
        var container = await BuildContainerAsync(ct).ConfigureAwait(false);
        if (container is null)
        {
            return false;
        }

        var text = KeyExportContainer.ToClipboardText(container);
        await _clipboard.SetTextAsync(text, ct).ConfigureAwait(false);

        Status = Tr("Exported to the clipboard.");
        return true;
    }

    /// <summary>
    /// Builds the provider-choice collection from the secret store + re-export lock state.
    /// Providers without a stored key are skipped; providers whose lock is active are marked
    /// <see cref="KeyExportProviderChoice.IsLocked"/> and disabled.
    /// </summary>
    public static async Task<IReadOnlyList<KeyExportProviderChoice>> BuildProviderChoicesAsync(
        ISecretStore secrets,
        IReExportLockStore locks,
        IReadOnlyList<(string Id, string DisplayName)> providers,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(secrets);
        ArgumentNullException.ThrowIfNull(locks);
        ArgumentNullException.ThrowIfNull(providers);

        var choices = new List<KeyExportProviderChoice>();
        foreach (var (providerId, displayName) in providers)
        {
            // Must match the secret-store naming: provider "x" reads secret "x.apikey", and this
            // key is reused when exporting.
            var secretKey = $"{providerId}.apikey";
            // Null and empty both count as no key.
            var hasKey = await secrets.ReadAsync(secretKey, ct).ConfigureAwait(false) is { Length: > 0 };
            if (!hasKey)
            {
                continue;
            }

            // Locked providers are still listed, but unselected and unselectable; unlocked ones
            // start selected.
            var locked = locks.IsLocked(providerId);
            choices.Add(new KeyExportProviderChoice(providerId, displayName, secretKey)
            {
                CanSelect = !locked,
                IsSelected = !locked,
                IsLocked = locked
            });
        }

        return choices;
    }
}
