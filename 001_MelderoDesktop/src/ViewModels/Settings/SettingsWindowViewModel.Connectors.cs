/*
 * Connects the settings window to the program's connectors and runs the Connectors pane: the rate
 * host check, the custom API profiles with their editor, and the import and export of LLM keys.
 * UseConnectors has to run before the commands, because most of them dereference the connectors
 * with the null-forgiving operator. It reads the rate host, lists the currency connectors, builds
 * the LLM settings and fills the profile rows. Saving a profile writes the profile store, the
 * secret store and the registry, in that order. Deleting a profile undoes the same three, and both
 * end by reloading the rows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Connectors;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.SecretStores;
using Meldero.Desktop.Settings;
using Meldero.Engine.Connectors.Currency;

namespace Meldero.Desktop.ViewModels.Settings;

/// <summary>The Connectors pane: rate providers and their status, custom API profiles with their
/// editor, the LLM providers' keys and their export.</summary>
public sealed partial class SettingsWindowViewModel
{
    /// <summary>
    /// Null until UseConnectors runs; CanAddCustomApi and RefreshRatesStatusAsync test it before
    /// they use it.
    /// </summary>
    private DesktopConnectors? _connectors;
    private string _rateHost = string.Empty;

    /// <summary>Joins the pane to the program's connectors.</summary>
    public void UseConnectors(DesktopConnectors connectors)
    {
        _connectors = connectors;
        // The host is copied once here, so RateProviderNote and the status check keep using it
        // until UseConnectors runs again.
        _rateHost = _store.Settings.CurrencyRateHost;
        // Only capabilities whose connector id starts with "currency." count, compared ordinally
        // and so case-sensitively; the list holds display names, not ids.
        RateProviders = connectors.Registry.Capabilities.Where(c => c.ConnectorId.StartsWith("currency.", StringComparison.Ordinal))
            .Select(c => c.DisplayName).ToList();
        // Null when no currency connector is registered.
        SelectedRateProvider = RateProviders.FirstOrDefault();
        // Created here, so CreateKeyExportAsync and ImportKeysAsync depend on this call having
        // run.
        LlmSettings = new LlmSettingsViewModel(_store, connectors);
        ReloadCustomApis();
    }

    public DesktopConnectors? Connectors => _connectors;

    public IReadOnlyList<string> RateProviders { get; private set; } = [];

    [ObservableProperty]
    private string? _selectedRateProvider;

    [ObservableProperty]
    private string? _ratesStatus;

    [ObservableProperty]
    private bool _ratesWarning;

    public string RateProviderNote => Loc.Get("settings.connectors.provider.note", _rateHost);

    /// <summary>Asks the rate host for one rate: online when it answers, else cached rates only.</summary>
    public async Task RefreshRatesStatusAsync()
    {
        if (_connectors is null)
            return;
        bool online;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(_rateHost), "rates?base=EUR&quote=USD"));
            // The five-second limit bounds the check; a cancelled send lands in the
            // TaskCanceledException branch.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var response = await _connectors.Transport.SendAsync(request, cancel.Token);
            // A non-success status counts as offline, just like no answer.
            online = response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            online = false;
        }
        RatesWarning = !online;
        RatesStatus = Loc.Get(online ? "settings.connectors.rates.online" : "settings.connectors.rates.offline");
    }

    public LlmSettingsViewModel? LlmSettings { get; private set; }

    public ObservableCollection<CustomApiProfileRowViewModel> CustomApis { get; } = new();

    public bool CanAddCustomApi => _connectors is not null;

    /// <summary>The custom API editor; null shows the pane's overview.</summary>
    [ObservableProperty]
    private CustomApiEditorViewModel? _editor;

    [ObservableProperty]
    private string? _customApiStatus;

    private void ReloadCustomApis()
    {
        CustomApis.Clear();
        // One blocking secret-store read per profile, through HasKey.
        foreach (var profile in _connectors!.CustomApis.GetAll())
            CustomApis.Add(new CustomApiProfileRowViewModel(profile, HasKey(profile.SecretKey)));
    }

    private bool HasKey(string secretKey)
        => _connectors!.Secrets.ReadAsync(secretKey, CancellationToken.None).GetAwaiter().GetResult() is { Length: > 0 };

    [RelayCommand]
    private void AddCustomApi()
        => Editor = new CustomApiEditorViewModel(null, false, _connectors!.Secrets, _connectors.Context);

    [RelayCommand]
    private void EditCustomApi(string id)
    {
        // An unknown id leaves the editor as it is.
        if (_connectors?.CustomApis.Get(id) is { } profile)
            Editor = new CustomApiEditorViewModel(profile, HasKey(profile.SecretKey), _connectors.Secrets, _connectors.Context);
    }

    [RelayCommand]
    private async Task DeleteCustomApi(string id)
    {
        if (_connectors?.CustomApis.Get(id) is not { } profile)
            return;
        // Removes the stored profile, its registration and its key, and only then rebuilds the
        // rows so the list no longer shows it.
        _connectors.CustomApis.Delete(id);
        _connectors.UnregisterCustomApi(profile);
        await _connectors.Secrets.DeleteAsync(profile.SecretKey, CancellationToken.None);
        ReloadCustomApis();
    }

    public void CancelEditor() => Editor = null;

    /// <summary>Saves the editor's profile (its key to the secret store) and registers it under its name.
    /// A profile needs a name, a base URL and a function; the name may not be another connector's.</summary>
    public async Task<bool> SaveEditorAsync()
    {
        if (Editor is not { } editor || _connectors is null)
            return false;
        var profile = editor.ToProfile();
        // The stored version is kept because its registration has to be removed after the update,
        // in case the name changed.
        var previous = profile.Id.Length > 0 ? _connectors.CustomApis.Get(profile.Id) : null;
        // A name is taken when a registry connector id equals it and no stored profile has both
        // this name and this id. Renaming a profile to its own current name passes, since the
        // stored profile matches on both. A new profile named like an existing currency connector
        // fails, since no profile matches.
        bool nameTaken = _connectors.Registry.Capabilities.Any(c => c.ConnectorId == profile.Name)
            && _connectors.CustomApis.GetAll().All(p => p.Name != profile.Name || p.Id != profile.Id);
        // Checks the name, at least one function and an absolute base URL; the name-taken message
        // wins over the incomplete one.
        if (profile.Name.Length == 0 || profile.Functions.Count == 0 || !Uri.TryCreate(profile.BaseUrl, UriKind.Absolute, out _) || nameTaken)
        {
            editor.TestError = Loc.Get(nameTaken ? "settings.connectors.editor.nameTaken" : "settings.connectors.editor.testIncomplete");
            return false;
        }
        if (previous is null)
            profile = _connectors.CustomApis.Add(profile);
        else
        {
            _connectors.CustomApis.Update(profile);
            _connectors.UnregisterCustomApi(previous);
        }
        // The entered key is trimmed; a blank entry leaves any stored key untouched.
        if (editor.KeyEntry.Trim() is { Length: > 0 } key)
            await _connectors.Secrets.WriteAsync(profile.SecretKey, key, CancellationToken.None);
        // Registers last, after the key has been written.
        _connectors.RegisterCustomApi(profile);
        Editor = null;
        ReloadCustomApis();
        return true;
    }

    /// <summary>The Export My Keys form over the providers whose key is set.</summary>
    public async Task<KeyExportViewModel> CreateKeyExportAsync(IKeyFilePicker filePicker, IKeyClipboard clipboard)
    {
        // Requires UseConnectors to have run; otherwise LlmSettings is null and this throws.
        var providers = LlmSettings!.Providers.Select(p => (p.ProviderId, p.DisplayName)).ToList();
        // The same wrapped store goes to both the choice builder and the form.
        var secrets = new AnsweringAtOnce(_connectors!.Secrets);
        var choices = await KeyExportViewModel.BuildProviderChoicesAsync(secrets, _connectors.ReExportLocks, providers);
        return new KeyExportViewModel(secrets, _connectors.ReExportLocks, new KeyPortabilityService(), filePicker, clipboard, choices);
    }

    /// <summary>The export form sets its status after awaiting the store without the UI's context:
    /// a store that answers at once keeps it on the UI thread.</summary>
    private sealed class AnsweringAtOnce(Meldero.Engine.Connectors.Registry.ISecretStore inner) : Meldero.Engine.Connectors.Registry.ISecretStore
    {
        /// <summary>
        /// Only reads are turned synchronous by blocking on the inner store; writes, deletes and
        /// key enumeration pass straight through.
        /// </summary>
        public Task<string?> ReadAsync(string key, CancellationToken ct) => Task.FromResult(inner.ReadAsync(key, ct).GetAwaiter().GetResult());
        public Task WriteAsync(string key, string value, CancellationToken ct) => inner.WriteAsync(key, value, ct);
        public Task DeleteAsync(string key, CancellationToken ct) => inner.DeleteAsync(key, ct);
        public Task<IReadOnlyList<string>> EnumerateKeysAsync(CancellationToken ct) => inner.EnumerateKeysAsync(ct);
    }

    /// <summary>Opens a container with the passphrase and stores its keys; a re-export-locked one
    /// locks its providers against export. Answers the status line.</summary>
    public async Task<string> ImportKeysAsync(byte[]? container, string passphrase)
    {
        if (container is null)
            return Loc.Get("settings.connectors.import.none");
        // The container is checked against the current UTC time, and the result carries either a
        // payload or a failure.
        var result = new KeyPortabilityService().Import(container, passphrase, DateTimeOffset.UtcNow);
        if (result.Payload is not { } payload)
            return Loc.Get("settings.connectors.import.failed." + result.Failure);
        foreach (var item in payload.Items)
            await _connectors!.Secrets.WriteAsync(item.SecretKey, item.Value, CancellationToken.None);
        // A provider id is the secret key without a trailing ".apikey", so "x.apikey" gives "x";
        // keys without that suffix are kept whole.
        var providers = payload.Items.Select(i => i.SecretKey.EndsWith(".apikey", StringComparison.Ordinal) ? i.SecretKey[..^".apikey".Length] : i.SecretKey).ToList();
        if (payload.ReExportLocked)
            _connectors!.ReExportLocks.Lock(providers);
        // Rows are only switched on; rows for providers absent from the container keep their flag.
        foreach (var row in LlmSettings!.Providers.Where(r => providers.Contains(r.ProviderId)))
            row.IsKeySet = true;
        // The status reports how many items were written.
        return Loc.Get("settings.connectors.import.done", payload.Items.Count);
    }
}
