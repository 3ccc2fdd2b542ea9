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
    /// <param name="dataFolder">The user's data folder (currency cache, printer output).</param>
    public DesktopConnectors(SettingsRoot settings, string dataFolder)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrEmpty(dataFolder);
        Transport = new HttpConnectorTransport();
        Context = new ConnectorContext(Transport);
        Registry.Register(CurrencyRateConnector.Capability,
            new CurrencyRateConnector(new Uri(settings.CurrencyRateHost), new FileCurrencyCacheStore(dataFolder)));
        Printer = new FilePrinterTransport(Path.Combine(dataFolder, "Printer", "receipts.escpos"));
        Registry.Register(EscPosPrinterConnector.Capability, new EscPosPrinterConnector(Printer));
        // One provider per LLM host the settings name; the messages format is llm.anthropic's, the others speak chat completions.
        foreach (var (id, host) in settings.LlmHosts)
        {
            LlmProviderBase provider = id == "llm.anthropic"
                ? new MessagesLlmProvider(Transport, new Uri(host))
                : new ChatCompletionsLlmProvider(id, Transport, new Uri(host));
            Registry.Register(provider.Capability, provider);
        }
    }

    public ConnectorRegistry Registry { get; } = new();

    public IConnectorContext Context { get; }

    public IConnectorTransport Transport { get; }

    /// <summary>The receipt printer stand-in.</summary>
    public FilePrinterTransport Printer { get; }
}
