using Meldero.Desktop.SecretStores;
using Meldero.Desktop.Settings;
using Meldero.Engine.Connectors.Currency;
using Meldero.Engine.Connectors.EscPos;
using Meldero.Engine.Connectors.Llm;
using Meldero.Engine.Connectors.Registry;

namespace Meldero.Desktop.Connectors;

/// <summary>
/// The connectors the program offers: one registry and one context over an HTTP transport, made
/// at start and handed to every run context the program builds.
/// </summary>
public sealed class DesktopConnectors
{
    /// <param name="settings">The hosts' addresses.</param>
    /// <param name="dataFolder">The user's data folder (currency cache, printer output, custom APIs).</param>
    /// <param name="secrets">The keys' store; by default the platform's.</param>
    public DesktopConnectors(SettingsRoot settings, string dataFolder, ISecretStore? secrets = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrEmpty(dataFolder);
        Transport = new HttpConnectorTransport();
        Context = new ConnectorContext(Transport);
        Secrets = secrets ?? KeychainSecretStore.ForThisPlatform();
        Registry.Register(CurrencyRateConnector.Capability,
            new CurrencyRateConnector(new Uri(settings.CurrencyRateHost),
                new SwitchableCurrencyCacheStore(new FileCurrencyCacheStore(dataFolder), () => settings.CurrencyCache),
                () => settings.OfflineCurrency));
        Printer = new FilePrinterTransport(Path.Combine(dataFolder, "Printer", "receipts.escpos"));
        Registry.Register(EscPosPrinterConnector.Capability, new EscPosPrinterConnector(Printer));
        // One provider per LLM host the settings name; the messages format is llm.anthropic's, the others speak chat completions.
        foreach (var (id, host) in settings.LlmHosts)
        {
            LlmProviderBase provider = id == "llm.anthropic"
                ? new MessagesLlmProvider(Transport, new Uri(host), Secrets)
                : new ChatCompletionsLlmProvider(id, Transport, new Uri(host), Secrets);
            Registry.Register(provider.Capability, provider);
        }
        CustomApis = new JsonCustomApiStore(dataFolder);
        foreach (var profile in CustomApis.GetAll())
            RegisterCustomApi(profile);
        ReExportLocks = new JsonReExportLockStore(Path.Combine(dataFolder, "reexport-locks.json"));
    }

    /// <summary>Where the keys (LLM providers', custom APIs') are kept.</summary>
    public ISecretStore Secrets { get; }

    public ICustomApiStore CustomApis { get; }

    public IReExportLockStore ReExportLocks { get; }

    /// <summary>The secret store's name of a provider's key: provider "x" reads secret "x.apikey".</summary>
    public static string ApiKeyName(string providerId) => providerId + ".apikey";

    /// <summary>Whether a key is set for the provider (e.g. <c>llm.openai</c>).</summary>
    public bool HasApiKey(string providerId)
        => Secrets.ReadAsync(ApiKeyName(providerId), CancellationToken.None).GetAwaiter().GetResult() is { Length: > 0 };

    /// <summary>Programs call the profile by its name (Church's API statement).</summary>
    public void RegisterCustomApi(CustomApiProfile profile)
        => Registry.Register(CustomApiConnector.CapabilityOf(profile), new CustomApiConnector(profile, ct => Secrets.ReadAsync(profile.SecretKey, ct)));

    /// <summary>The name stays known but no longer answers.</summary>
    public void UnregisterCustomApi(CustomApiProfile profile) => Registry.Register(CustomApiConnector.CapabilityOf(profile));

    public ConnectorRegistry Registry { get; } = new();

    public IConnectorContext Context { get; }

    public IConnectorTransport Transport { get; }

    /// <summary>The receipt printer stand-in.</summary>
    public FilePrinterTransport Printer { get; }
}

/// <summary>The currency cache behind the Connectors pane's switch: while it is off, no cached rate
/// answers and every conversion asks the rate host.</summary>
public sealed class SwitchableCurrencyCacheStore(ICurrencyCacheStore inner, Func<bool> enabled) : ICurrencyCacheStore
{
    public CurrencyCacheEntry? Load(string baseCcy, string quoteCcy) => enabled() ? inner.Load(baseCcy, quoteCcy) : null;

    public void Save(CurrencyCacheEntry entry) => inner.Save(entry);

    public CurrencyCacheEntry? Load(string baseCcy, string quoteCcy, DateOnly asof) => enabled() ? inner.Load(baseCcy, quoteCcy, asof) : null;

    public void Save(CurrencyCacheEntry entry, DateOnly asof) => inner.Save(entry, asof);
}
