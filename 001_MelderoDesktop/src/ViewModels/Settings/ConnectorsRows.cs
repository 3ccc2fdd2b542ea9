/*
 * View models for the Connectors settings pane: LLM provider rows with key entry, the LLM section
 * that lists them beside the currency-cache switch and the receipt printers, and the custom API
 * list rows and editor. API keys pass only through the ISecretStore each object is given, under
 * names from DesktopConnectors.ApiKeyName or the profile's SecretKey, while the currency-cache
 * switch writes the settings store. The editor copies a profile into editable fields, ToProfile
 * builds a fresh profile back from them, and TestAsync calls that profile's first function through
 * a CustomApiConnector using the typed or the stored key.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Connectors;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Settings;
using Meldero.Engine.Connectors.Llm;
using Meldero.Engine.Connectors.Registry;

namespace Meldero.Desktop.ViewModels.Settings;

/// <summary>One LLM provider in the Connectors pane: whether its key is set, the key entry, and the
/// model each effort uses (<see cref="LlmModelCatalog"/>).</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class LlmProviderRow : ObservableObject
{
    /// <summary>
    /// Where the key is written and deleted; the row itself only tracks whether one is set.
    /// </summary>
    private readonly ISecretStore _secrets;

    public LlmProviderRow(string providerId, bool isKeySet, ISecretStore secrets)
    {
        ProviderId = providerId;
        _isKeySet = isKeySet;
        _secrets = secrets;
        // Built once: each LlmEffort value is resolved in the default catalog, efforts without a
        // tier are skipped, and each remaining one reads "effort: model", with " (reasoning)"
        // appended when the tier has a reasoning effort, all joined by a spaced middle dot.
        Tiers = string.Join("  ·  ", Enum.GetValues<LlmEffort>()
            .Select(effort => (effort, tier: LlmModelCatalog.Default.Resolve(providerId, effort)))
            .Where(t => t.tier is not null)
            .Select(t => $"{t.effort}: {t.tier.Model}{(t.tier.ReasoningEffort is { } r ? " (" + r + ")" : string.Empty)}"));
    }

    public string ProviderId { get; }

    public string DisplayName => ProviderId;

    /// <summary>The model of each effort, Low to Epic.</summary>
    public string Tiers { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KeyStatus))]
    private bool _isKeySet;

    public string KeyStatus => Loc.Get(IsKeySet ? "settings.connectors.llm.keySet" : "settings.connectors.llm.keyMissing");

    /// <summary>The key being typed; never the stored key.</summary>
    [ObservableProperty]
    private string _keyEntry = string.Empty;

    /// <summary>Keeps the typed key in the secret store (not in the settings file).</summary>
    [RelayCommand]
    public async Task SetKeyAsync()
    {
        // A blank or whitespace-only entry is ignored, so an empty key is never written.
        if (string.IsNullOrWhiteSpace(KeyEntry))
            return;
        // The key is trimmed before storing; the entry is cleared and IsKeySet raised only after
        // the write completes, so a failing write leaves both as they were.
        await _secrets.WriteAsync(DesktopConnectors.ApiKeyName(ProviderId), KeyEntry.Trim(), CancellationToken.None);
        KeyEntry = string.Empty;
        IsKeySet = true;
    }

    [RelayCommand]
    public async Task ClearKeyAsync()
    {
        await _secrets.DeleteAsync(DesktopConnectors.ApiKeyName(ProviderId), CancellationToken.None);
        IsKeySet = false;
    }
}

/// <summary>The LLM section of the Connectors pane, with the currency-cache switch and the receipt
/// printer that stand below it.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class LlmSettingsViewModel : ObservableObject
{
    private readonly ISettingsStore _store;

    public LlmSettingsViewModel(ISettingsStore store, DesktopConnectors connectors)
    {
        _store = store;
        // One row per configured LLM host id, each told by the connectors whether a key is already
        // stored, and all sharing their secret store.
        Providers = new(store.Settings.LlmHosts.Keys.Select(id => new LlmProviderRow(id, connectors.HasApiKey(id), connectors.Secrets)));
        // Receipt printers are the registry capabilities whose connector id starts with "print."
        // (ordinal, so case-sensitive), each shown as its display name with the printer path's
        // file name in brackets.
        ReceiptPrinters = connectors.Registry.Capabilities.Where(c => c.ConnectorId.StartsWith("print.", StringComparison.Ordinal))
            .Select(c => $"{c.DisplayName} ({Path.GetFileName(connectors.Printer.Path)})").ToList();
        // The first printer is preselected; with no printers the selection stays null.
        _selectedReceiptPrinter = ReceiptPrinters.FirstOrDefault();
    }

    public ObservableCollection<LlmProviderRow> Providers { get; }

    /// <summary>Export and import of the keys show beside the providers.</summary>
    public bool ShowKeyTransfer => true;

    public bool CurrencyCacheEnabled
    {
        // Reads and writes go straight to the store's settings; each set saves before raising the
        // change.
        get => _store.Settings.CurrencyCache;
        set
        {
            _store.Settings.CurrencyCache = value;
            _store.Save();
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<string> ReceiptPrinters { get; }

    [ObservableProperty]
    private string? _selectedReceiptPrinter;
}

/// <summary>One custom API profile in the pane's list.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed class CustomApiProfileRowViewModel(CustomApiProfile profile, bool keySet)
{
    public CustomApiProfile Profile { get; } = profile;
    public string Id => Profile.Id;
    public string Name => Profile.Name;
    public string BaseUrl => Profile.BaseUrl;

    /// <summary>The profile authenticates and no key is stored for it.</summary>
    public bool NeedsKey => Profile.Auth != CustomApiAuth.None && !keySet;

    /// <summary>
    /// The badge reads "needs key" only for an authenticating profile without a stored key; a
    /// profile with Auth None is always ready.
    /// </summary>
    public string BadgeText => Loc.Get(NeedsKey ? "settings.connectors.badge.needsKey" : "settings.connectors.badge.ready");
    /// <summary>
    /// The resource key uses the Auth name with its first letter lowered: ApiKey gives
    /// settings.connectors.editor.auth.apiKey and None gives ...auth.none.
    /// </summary>
    public string AuthLabel => Loc.Get("settings.connectors.editor.auth." + char.ToLowerInvariant(Profile.Auth.ToString()[0]) + Profile.Auth.ToString()[1..]);
    public string FunctionCountLabel => Loc.Get("settings.connectors.functionCount", Profile.Functions.Count);
    public string FunctionList => string.Join(", ", Profile.Functions.Select(f => f.Name));
}

/// <summary>One row of the editor's function map.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class CustomApiFunctionRowViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _path = string.Empty;

    public string Returns => "Number";
}

/// <summary>The custom API editor: a new profile, or one being edited.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class CustomApiEditorViewModel : ObservableObject
{
    /// <summary>
    /// Null when a new profile is being made; it picks the header text and supplies the Id that
    /// ToProfile keeps.
    /// </summary>
    private readonly CustomApiProfile? _existing;
    private readonly ISecretStore _secrets;
    private readonly IConnectorContext _context;

    public CustomApiEditorViewModel(CustomApiProfile? existing, bool keySet, ISecretStore secrets, IConnectorContext context)
    {
        _existing = existing;
        _secrets = secrets;
        _context = context;
        KeySet = keySet;
        // Fields start from the edited profile or, for a new one, from an empty name and URL, no
        // authentication, the Get method and an X-API-Key header name.
        _name = existing?.Name ?? string.Empty;
        _auth = existing?.Auth ?? CustomApiAuth.None;
        _baseUrl = existing?.BaseUrl ?? string.Empty;
        _keyHeader = existing?.KeyHeader ?? "X-API-Key";
        _method = existing?.Method ?? CustomApiMethod.Get;
        // A new profile starts with one blank function row so the map has a row to fill; an edited
        // profile gets one row per existing function.
        Functions = new((existing?.Functions ?? [new CustomApiFunction(string.Empty, string.Empty)])
            .Select(f => new CustomApiFunctionRowViewModel { Name = f.Name, Path = f.Path }));
    }

    /// <summary>A key is stored for the profile being edited.</summary>
    public bool KeySet { get; }

    public string HeaderText => Loc.Get(_existing is null ? "settings.connectors.editor.newTitle" : "settings.connectors.editor.editTitle");

    [ObservableProperty]
    private string _name;

    /// <summary>
    /// Changing Auth refreshes which fields show: authentication fields for any scheme but None,
    /// the header name only for ApiKey.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsAuthFields), nameof(ShowsKeyHeader))]
    private CustomApiAuth _auth;

    [RelayCommand]
    private void SetAuth(CustomApiAuth auth) => Auth = auth;

    public bool ShowsAuthFields => Auth != CustomApiAuth.None;

    public bool ShowsKeyHeader => Auth == CustomApiAuth.ApiKey;

    [ObservableProperty]
    private string _baseUrl;

    [ObservableProperty]
    private string _keyHeader;

    /// <summary>A new key; empty keeps the stored one.</summary>
    [ObservableProperty]
    private string _keyEntry = string.Empty;

    /// <summary>
    /// Only says whether a key is stored; the stored key is not loaded into any field of the
    /// editor.
    /// </summary>
    public string MaskedKey => Loc.Get(KeySet ? "settings.connectors.editor.keyStored" : "settings.connectors.editor.keyPlaceholder");

    [ObservableProperty]
    private CustomApiMethod _method;

    [RelayCommand]
    private void SetMethod(CustomApiMethod method) => Method = method;

    public ObservableCollection<CustomApiFunctionRowViewModel> Functions { get; }

    public void AddFunction() => Functions.Add(new CustomApiFunctionRowViewModel());

    public void RemoveFunction(CustomApiFunctionRowViewModel row) => Functions.Remove(row);

    [ObservableProperty]
    private string? _testDescription;

    [ObservableProperty]
    private string? _testError;

    [ObservableProperty]
    private string? _testResult;

    /// <summary>The profile the fields describe (rows without a name are left out).</summary>
    public CustomApiProfile ToProfile() => new()
    {
        Id = _existing?.Id ?? string.Empty,
        Name = Name.Trim(),
        Auth = Auth,
        BaseUrl = BaseUrl.Trim(),
        KeyHeader = KeyHeader.Trim(),
        Method = Method,
        Functions = Functions.Where(f => !string.IsNullOrWhiteSpace(f.Name)).Select(f => new CustomApiFunction(f.Name.Trim(), f.Path.Trim())).ToList(),
    };

    /// <summary>Calls the first function once, with 1 for each of its arguments, and shows the answer.</summary>
    public async Task TestAsync()
    {
        // Both outcome lines are cleared first so an earlier result does not stay beside a new
        // error.
        TestError = TestResult = null;
        var profile = ToProfile();
        var function = profile.Functions.FirstOrDefault();
        // The test needs at least one named function and a base URL that parses as an absolute
        // URI; otherwise it stops with the incomplete message.
        if (function is null || !Uri.TryCreate(profile.BaseUrl, UriKind.Absolute, out _))
        {
            TestError = Loc.Get("settings.connectors.editor.testIncomplete");
            return;
        }
        // Arity is the highest {n} index in the path plus one: "/rate/{0}/{2}" gives 3 arguments
        // of 1, a path without placeholders gives none.
        int arity = Regex.Matches(function.Path, @"\{(\d+)\}").Select(m => int.Parse(m.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
        var args = Enumerable.Repeat(ConnectorValue.Decimal(1), arity).ToList();
        TestDescription = $"{profile.Method.ToString().ToUpperInvariant()} {function.Name}({string.Join(", ", args.Select(a => a.AsText()))})";
        string? entry = KeyEntry.Trim();
        // A typed but unsaved key is used as is for the test; with the entry empty, the connector
        // reads the stored secret under the profile's SecretKey when it asks for a key.
        var connector = new CustomApiConnector(profile, ct => string.IsNullOrEmpty(entry) ? _secrets.ReadAsync(profile.SecretKey, ct) : Task.FromResult<string?>(entry));
        var result = await connector.InvokeAsync(function.Name, args, _context);
        // A success is shown after "= "; a failure shows the error's "reason" slot when present,
        // else its code.
        if (result.IsSuccess)
            TestResult = "= " + result.Value!.AsText();
        else
            TestError = result.Error!.Slots.TryGetValue("reason", out var reason) ? reason?.ToString() : result.Error.Code;
    }
}
