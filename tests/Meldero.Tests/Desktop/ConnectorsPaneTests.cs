using System.Globalization;
using System.Net;
using Meldero.Desktop;
using Meldero.Desktop.Connectors;
using Meldero.Desktop.Integration;
using Meldero.Desktop.Licensing;
using Meldero.Desktop.Resources;
using Meldero.Desktop.SecretStores;
using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.Settings;
using Meldero.Engine.Connectors.Registry;
using Meldero.StandIns;
using Xunit;

namespace Meldero.Tests.Desktop;

/// <summary>Settings → Connectors as the program makes it (App.CreateSettingsWindowViewModel over
/// DesktopConnectors), with the secret-tool stand-in of stubs/SecretTool as the secret store.</summary>
public sealed class ConnectorsPaneTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("meldero-connpane").FullName;

    public ConnectorsPaneTests()
        => Environment.SetEnvironmentVariable("MELDERO_SECRET_FILE", Path.Combine(_folder, "secrets"));

    public void Dispose() => Directory.Delete(_folder, true);

    private static string SecretTool()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "stubs", "SecretTool", "secret-tool")))
            dir = dir.Parent;
        return Path.Combine(dir.FullName, "stubs", "SecretTool", "secret-tool");
    }

    private sealed class NoSwitch : ILiveAppearanceSwitch
    {
        public void SwapAccent(int accentIndex) { }
        public void SetTheme(string theme) { }
        public bool SetLanguage(CultureInfo culture) => true;
        public void SetButtonShape(ButtonShape shape) { }
    }

    /// <summary>The settings window at a program start: store, connectors, view model.</summary>
    private (SettingsWindowViewModel Window, DesktopConnectors Connectors, JsonSettingsStore Store) Start(Action<SettingsRoot>? setup = null)
    {
        var store = new JsonSettingsStore(_folder);
        store.Load();
        setup?.Invoke(store.Settings);
        var connectors = new DesktopConnectors(store.Settings, _folder, new LibSecretSecretStore(new SecretToolNative(SecretTool())));
        using var timer = new FreeTimerService(Path.Combine(_folder, "ft"), 3600, _ => { });
        var main = new MainWindowViewModel(mode => mode.ToString(), timer, new LicenseVerdict(LicenseTier.Paid), store.Settings);
        var window = App.CreateSettingsWindowViewModel(store, new NoSwitch(),
            new DesktopEntryCalculatorRegistration(Path.Combine(_folder, "applications"), "/opt/meldero/Meldero.Desktop"), main, () => { }, connectors);
        return (window, connectors, store);
    }

    [Fact]
    public async Task Rate_provider_status_follows_the_rate_host_and_cache_switch_and_printer_are_there()
    {
        var rates = new RatesServer(0, RatesServer.DefaultDataFile);
        var (window, _, store) = Start(s => s.CurrencyRateHost = rates.Address.ToString());
        Assert.Contains(window.NavItems, n => n.Pane == SettingsPane.Connectors);
        Assert.Equal(["Currency reference rates (CBI)"], window.RateProviders);

        await window.RefreshRatesStatusAsync();
        Assert.False(window.RatesWarning);
        rates.Dispose();
        await window.RefreshRatesStatusAsync();
        Assert.True(window.RatesWarning);
        Assert.Equal("Offline · cached rates only", window.RatesStatus);

        window.LlmSettings!.CurrencyCacheEnabled = false;
        var reread = new JsonSettingsStore(_folder);
        reread.Load();
        Assert.False(reread.Settings.CurrencyCache);
        Assert.Equal("Receipt printer (ESC/POS) (receipts.escpos)", Assert.Single(window.LlmSettings.ReceiptPrinters));
    }

    [Fact]
    public async Task Custom_api_is_added_tested_registered_by_name_edited_and_deleted()
    {
        using var api = new CustomApiServer(0);
        var (window, connectors, _) = Start();
        window.AddCustomApiCommand.Execute(null);
        var editor = window.Editor!;
        editor.Name = "checkage";
        editor.SetAuthCommand.Execute(CustomApiAuth.ApiKey);
        editor.BaseUrl = api.Address.ToString();
        editor.KeyEntry = CustomApiServer.Key;
        editor.Functions[0].Name = "isAdult";
        editor.Functions[0].Path = "/is-adult?age={0}";
        editor.AddFunction();
        editor.Functions[1].Name = "ageInDays";
        editor.Functions[1].Path = "/age-in-days?age={0}";

        await editor.TestAsync();
        Assert.Equal("= false", editor.TestResult);
        Assert.True(await window.SaveEditorAsync());

        var row = Assert.Single(window.CustomApis);
        Assert.Equal("isAdult, ageInDays", row.FunctionList);
        Assert.False(row.NeedsKey);
        Assert.DoesNotContain(CustomApiServer.Key, File.ReadAllText(Path.Combine(_folder, "customApis.json")));
        // A Church program reaches it by name through the API statement, on the tape session's run context.
        var session = new Meldero.Desktop.Tape.DesktopTapeSession(connectors.Registry, connectors.Context);
        var church = new Meldero.Language.Church.Church();
        var doc = (Meldero.Engine.Leibniz.Ir.CatenaSequenceFile)church.EmitToObject(
            church.Parse("API(\"checkage\", \"ageInDays\", 2) -> days", new Meldero.Language.Church.ParseOptions()), new Meldero.Language.Church.EmitOptions());
        Assert.Null((await new Meldero.Engine.Leibniz.SequenceRunner().RunAsync(doc, session.Context, CancellationToken.None)).Error);
        Assert.Equal(730m, session.Context.ResolveVariable("days")!.Value.AsDecimal);

        window.EditCustomApiCommand.Execute(row.Id);
        window.Editor!.SetMethodCommand.Execute(CustomApiMethod.Post);
        Assert.True(await window.SaveEditorAsync());
        Assert.Equal(CustomApiMethod.Post, connectors.CustomApis.Get(row.Id)!.Method);
        var adult = await connectors.Registry.Get("checkage").InvokeAsync("isAdult", [ConnectorValue.Decimal(20)], connectors.Context);
        Assert.True(adult.Value!.AsBool());

        await window.DeleteCustomApiCommand.ExecuteAsync(row.Id);
        Assert.Empty(window.CustomApis);
        Assert.Null(connectors.Registry.Get("checkage"));
        Assert.Null(await connectors.Secrets.ReadAsync(row.Profile.SecretKey, CancellationToken.None));
    }

    [Fact]
    public async Task Llm_key_goes_to_the_secret_store_shows_as_set_after_a_restart_and_reaches_the_provider()
    {
        using var host = new HttpListener();
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        host.Prefixes.Add($"http://127.0.0.1:{port}/");
        host.Start();
        Action<SettingsRoot> hostHere = s => s.LlmHosts["llm.openai"] = $"http://127.0.0.1:{port}/";
        var (window, _, _) = Start(hostHere);
        var openai = window.LlmSettings!.Providers.Single(r => r.ProviderId == "llm.openai");
        Assert.False(openai.IsKeySet);
        openai.KeyEntry = "sk-test-1";
        await openai.SetKeyCommand.ExecuteAsync(null);

        // The settings file does not hold it.
        string settingsFile = Path.Combine(_folder, "settings.json");
        Assert.False(File.Exists(settingsFile) && File.ReadAllText(settingsFile).Contains("sk-test-1"));
        var (restarted, connectors, _) = Start(hostHere);
        Assert.True(restarted.LlmSettings!.Providers.Single(r => r.ProviderId == "llm.openai").IsKeySet);
        Assert.True(connectors.HasApiKey("llm.openai"));
        Assert.False(connectors.HasApiKey("llm.qwen"));

        var call = connectors.Registry.Get("llm.openai").InvokeAsync("health", [], connectors.Context);
        var request = await host.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("Bearer sk-test-1", request.Request.Headers["Authorization"]);
        request.Response.Close();
        Assert.True((await call).Value!.AsBool());
    }

    private sealed class FilePicker(string path) : IKeyFilePicker
    {
        public async Task<string?> SaveCastKeysAsync(byte[] bytes, string suggestedFileName, CancellationToken ct)
        {
            await File.WriteAllBytesAsync(path, bytes, ct);
            return path;
        }

        public async Task<byte[]?> OpenCastKeysAsync(CancellationToken ct) => await File.ReadAllBytesAsync(path, ct);
    }

    private sealed class Clipboard : IKeyClipboard
    {
        public string Text { get; private set; } = string.Empty;
        public Task SetTextAsync(string text, CancellationToken ct) => Task.FromResult(Text = text);
        public Task<string> GetTextAsync(CancellationToken ct) => Task.FromResult(Text);
    }

    [Fact]
    public async Task Export_my_keys_to_a_file_and_the_clipboard_then_a_locked_import_cannot_be_exported_again()
    {
        var (window, connectors, _) = Start();
        var anthropic = window.LlmSettings!.Providers.Single(r => r.ProviderId == "llm.anthropic");
        anthropic.KeyEntry = "sk-ant-9";
        await anthropic.SetKeyCommand.ExecuteAsync(null);
        string file = Path.Combine(_folder, "mine.castkeys");
        var clipboard = new Clipboard();
        var export = await window.CreateKeyExportAsync(new FilePicker(file), clipboard);
        Assert.Equal(["llm.anthropic"], export.Providers.Where(p => p.IsSelected).Select(p => p.ProviderId));

        export.Passphrase = "correct horse";
        export.ConfirmPassphrase = "correct hose";
        Assert.Null(await export.ExportToFileAsync());
        Assert.Equal("The passphrase entries do not match.", export.Status);

        export.ConfirmPassphrase = "correct horse";
        export.DisableReExport = true;
        Assert.Equal(file, await export.ExportToFileAsync());
        Assert.True(await export.ExportToClipboardAsync());
        var opened = new KeyPortabilityService().Import(File.ReadAllBytes(file), "correct horse", DateTimeOffset.UtcNow);
        Assert.Equal(new KeyExportItem("llm.anthropic.apikey", "sk-ant-9"), Assert.Single(opened.Payload!.Items));
        Assert.True(opened.Payload.ReExportLocked);
        Assert.Equal(KeyImportFailureKind.AuthenticationFailed,
            new KeyPortabilityService().Import(KeyExportContainer.FromClipboardText(clipboard.Text)!, "wrong", DateTimeOffset.UtcNow).Failure);

        // Imported (here into the same store), the locked container's provider cannot be exported again.
        await anthropic.ClearKeyCommand.ExecuteAsync(null);
        Assert.Equal("Keys imported: 1.", await window.ImportKeysAsync(KeyExportContainer.FromClipboardText(clipboard.Text), "correct horse"));
        Assert.True(anthropic.IsKeySet);
        var again = await window.CreateKeyExportAsync(new FilePicker(file), clipboard);
        Assert.True(again.Providers.Single().IsLocked);
        Assert.False(await again.ExportToClipboardAsync());
        Assert.Equal("Select at least one provider to export.", again.Status);
    }

    [Fact]
    public void A_container_past_its_expiry_or_not_a_container_is_refused()
    {
        var service = new KeyPortabilityService();
        var sealedKeys = service.Export(new KeyExportPayload
        {
            CreatedAt = DateTimeOffset.UtcNow, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(15), Items = [new("llm.qwen.apikey", "q")],
        }, "p");
        Assert.Equal(KeyImportFailureKind.Expired, service.Import(sealedKeys, "p", DateTimeOffset.UtcNow.AddHours(1)).Failure);
        Assert.Equal(KeyImportFailureKind.NotAContainer, service.Import("plain text"u8.ToArray(), "p", DateTimeOffset.UtcNow).Failure);
    }

    [Fact]
    public async Task Saving_a_custom_api_without_a_base_url_or_under_a_taken_name_is_refused()
    {
        var (window, connectors, _) = Start();
        window.AddCustomApiCommand.Execute(null);
        window.Editor!.Name = "currency.cbi";
        window.Editor.BaseUrl = "http://127.0.0.1:9/";
        window.Editor.Functions[0].Name = "f";
        Assert.False(await window.SaveEditorAsync());
        Assert.Equal("Another connector already has this name.", window.Editor.TestError);
        window.Editor.Name = "mine";
        window.Editor.BaseUrl = "not a url";
        Assert.False(await window.SaveEditorAsync());
        Assert.Empty(connectors.CustomApis.GetAll());
    }

    [Fact]
    public async Task Without_secret_tool_no_key_reads_as_set()
    {
        var store = new LibSecretSecretStore(new SecretToolNative(Path.Combine(_folder, "no-such-tool")));
        Assert.Null(await store.ReadAsync("llm.openai.apikey", CancellationToken.None));
        Assert.Empty(await store.EnumerateKeysAsync(CancellationToken.None));
    }
}
