using Meldero.Desktop.Connectors;
using Meldero.Desktop.Settings;
using Meldero.Desktop.Tape;
using Meldero.Engine.Connectors.Currency;
using Meldero.Engine.Connectors.Llm;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Operators;
using Meldero.Engine.Tape.Session;
using Meldero.Language.Church;
using Meldero.StandIns;
using Xunit;

namespace Meldero.Tests.Connectors;

/// <summary>The connectors as the program makes them (DesktopConnectors, DesktopTapeSession), against the stand-ins.</summary>
public sealed class ProgramConnectorsTests
{
    private static string DataFolder() => Directory.CreateTempSubdirectory("meldero-conn").FullName;

    private static DesktopTapeSession Session(SettingsRoot settings, string dataFolder)
    {
        var connectors = new DesktopConnectors(settings, dataFolder);
        return new DesktopTapeSession(connectors.Registry, connectors.Context);
    }

    [Fact]
    public void Tape_converts_at_the_rate_hosts_rate_then_stale_cache_then_error_code()
    {
        var settings = new SettingsRoot();
        string folder = DataFolder();
        using (var rates = new RatesServer(0, RatesServer.DefaultDataFile))
        {
            settings.CurrencyRateHost = rates.Address.ToString();
            var entry = Session(settings, folder).Tape.AppendInput("convert(100, \"EUR\", \"USD\")");
            Assert.Equal(EntryKind.Input, entry.Kind);
            Assert.Equal(108.45m, entry.Value!.Value.AsDecimal);
            Assert.False(entry.Value!.Value.Provenance.StaleCache);
        }

        // The host is gone: a rate cached yesterday answers, marked stale.
        new FileCurrencyCacheStore(folder).Save(new CurrencyCacheEntry
        {
            BaseCurrency = "EUR", QuoteCurrency = "USD", Rate = 1.1m, FetchedAt = DateTimeOffset.Now.AddDays(-1),
        });
        var stale = Session(settings, folder).Tape.AppendInput("convert(100, \"EUR\", \"USD\")");
        Assert.Equal(110m, stale.Value!.Value.AsDecimal);
        Assert.True(stale.Provenance.StaleCache);

        // No host and no cached rate: the connector's error code, not an exception.
        var none = Session(settings, DataFolder()).Tape.AppendInput("convert(100, \"EUR\", \"USD\")");
        Assert.Equal(EntryKind.Error, none.Kind);
        Assert.Equal("E7003-CURRENCY-NO-RATE", none.DisplayString);
    }

    [Fact]
    public void Tape_integrates_a_closure_holding_a_convert()
    {
        using var rates = new RatesServer(0, RatesServer.DefaultDataFile);
        var settings = new SettingsRoot { CurrencyRateHost = rates.Address.ToString() };
        var entry = Session(settings, DataFolder()).Tape.AppendInput("integrate(x * convert(1, \"EUR\", \"USD\"), 0, 2)");
        Assert.Equal(2.169m, Math.Round(entry.Value!.Value.AsDecimal, 9));
    }

    [Fact]
    public void Offline_currency_line_asks_no_rate_host()
    {
        using var rates = new RatesServer(0, RatesServer.DefaultDataFile);
        var settings = new SettingsRoot { CurrencyRateHost = rates.Address.ToString(), OfflineCurrency = true };
        var entry = Session(settings, DataFolder()).Tape.AppendInput("convert(10, \"EUR\", \"GBP\")");
        Assert.Equal("E7003-CURRENCY-NO-RATE", entry.DisplayString);
    }

    [Fact]
    public async Task Church_PRINT_leaves_its_escpos_bytes_in_the_printer_file()
    {
        var connectors = new DesktopConnectors(new SettingsRoot(), DataFolder());
        var session = new DesktopTapeSession(connectors.Registry, connectors.Context);
        var church = new Meldero.Language.Church.Church();
        var doc = (CatenaSequenceFile)church.EmitToObject(church.Parse("12 * 4 -> total\nPRINT \"Total\"\nPRINT total", new ParseOptions()), new EmitOptions());

        var outcome = await new SequenceRunner().RunAsync(doc, session.Context, CancellationToken.None);

        Assert.Null(outcome.Error);
        byte[] printed = File.ReadAllBytes(connectors.Printer.Path);
        Assert.Equal("\u001b@Total\n\u001bd\u0003\u001dV\u0001\u001b@48\n\u001bd\u0003\u001dV\u0001", System.Text.Encoding.ASCII.GetString(printed));
    }

    [Theory]
    [InlineData("llm.anthropic")]
    [InlineData("llm.openai")]
    public async Task Llm_provider_answers_the_stand_ins_program_whole_and_streamed(string providerId)
    {
        using var llm = new LlmServer(0);
        var settings = new SettingsRoot();
        settings.LlmHosts[providerId] = llm.Address.ToString();
        var connectors = new DesktopConnectors(settings, DataFolder());
        var session = new DesktopTapeSession(connectors.Registry, connectors.Context);
        string expected = LlmServer.Reply("add tax to a price");

        var whole = await new LlmCallOperator(session.Context.Connectors!, session.Context.ConnectorContext!).CompleteAsync(providerId, "m", "add tax to a price");
        Assert.Equal(expected + "\n", whole.Value.AsText);
        var provider = (ILlmProvider)connectors.Registry.Get(providerId);
        var streamed = new List<string>();
        await foreach (var chunk in provider.StreamAsync(new LlmRequest("m", [new LlmMessage(LlmRole.User, "add tax to a price")]), CancellationToken.None))
            streamed.Add(chunk.TextDelta);
        Assert.True(streamed.Count > 2);
        Assert.Equal(whole.Value.AsText, string.Concat(streamed));

        // A wrong base address: the provider's health error.
        settings.LlmHosts[providerId] = "http://127.0.0.1:1/";
        var health = await ((ILlmProvider)new DesktopConnectors(settings, DataFolder()).Registry.Get(providerId)).CheckHealthAsync(CancellationToken.None);
        Assert.False(health.IsHealthy);
        Assert.StartsWith(providerId + " unreachable", health.Message);
    }
}
