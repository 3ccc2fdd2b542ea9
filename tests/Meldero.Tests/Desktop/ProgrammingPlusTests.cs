/*
 * Tests the Programming+ mode, Programming with an AI panel, through ProgrammingPlusViewModel
 * connected to a local LlmServer. Create builds real desktop connectors on a temporary folder,
 * with an optional secret store and library. AtStandIn points every configured LLM host at the
 * server. Generated sends a request and requires a generated program back. The tests cover
 * streaming, stopping, explaining, inserting and running, saving, rejected replies, an unreachable
 * host, and a missing provider or key. The in-memory Secrets class controls which API keys exist.
 */
using Meldero.Desktop.Connectors;
using Meldero.Desktop.Library;
using Meldero.Desktop.Licensing;
using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.Programming;
using Meldero.Engine.Connectors.Llm;
using Meldero.Engine.Connectors.Registry;
using Meldero.StandIns;
using Xunit;

namespace Meldero.Tests.Desktop;

/// <summary>Programming+ through its view model, made as the App makes it, against the LLM stand-in.</summary>
public sealed class ProgrammingPlusTests : IDisposable
{
    /// <summary>
    /// One server per test instance. Dispose shuts it down, and one test shuts it down early to
    /// make the host unreachable.
    /// </summary>
    private readonly LlmServer _llm = new(0);

    public void Dispose() => _llm.Dispose();

    /// <summary>
    /// When secrets or library is null, the view model falls back to its own defaults.
    /// </summary>
    private static ProgrammingPlusViewModel Create(SettingsRoot settings, ISecretStore? secrets = null, ILibraryService? library = null)
    {
        var connectors = new DesktopConnectors(settings, Directory.CreateTempSubdirectory("meldero-prgplus").FullName);
        return new ProgrammingPlusViewModel(connectors.Registry, connectors.Context, library: library, secrets: secrets);
    }

    private SettingsRoot AtStandIn()
    {
        var settings = new SettingsRoot();
        // Every host key keeps its id but now points at the local server's address, so any
        // provider the panel picks talks to it.
        foreach (var id in settings.LlmHosts.Keys)
            settings.LlmHosts[id] = _llm.Address.ToString();
        return settings;
    }

    private static async Task<ProgrammingPlusViewModel> Generated(ProgrammingPlusViewModel vm, string ask)
    {
        vm.AiPanel.Input = ask;
        await vm.AiPanel.SendAsync();
        Assert.True(vm.AiPanel.HasGeneration);
        return vm;
    }

    [Fact]
    public void Prg_plus_is_off_by_default_and_once_enabled_hosts_programming_with_the_ai_panel()
    {
        // Programming+ is not among the enabled modes in default settings, so it has to be enabled
        // explicitly.
        Assert.DoesNotContain(ModeCatalog.IdFor(CalculatorMode.ProgrammingPlus), new SettingsRoot().EnabledModes);

        var folder = Directory.CreateTempSubdirectory("meldero-prgplus").FullName;
        // Enables the mode through a settings.json file that the store loads, as it would at
        // startup.
        File.WriteAllText(Path.Combine(folder, "settings.json"), """{ "EnabledModes": ["simple", "programming", "programming-plus"] }""");
        var store = new JsonSettingsStore(folder);
        store.Load();
        var connectors = new DesktopConnectors(store.Settings, folder);
        using var timer = new FreeTimerService(Path.Combine(folder, "ft"), 3600, _ => { });
        var shell = new MainWindowViewModel(mode => mode == CalculatorMode.ProgrammingPlus
            ? new ProgrammingPlusViewModel(connectors.Registry, connectors.Context) : null, timer, new LicenseVerdict(LicenseTier.Paid), store.Settings);

        Assert.True(shell.ModeTabs.Tabs.Single(t => t.Mode == CalculatorMode.ProgrammingPlus).IsVisible);
        shell.ModeTabs.SelectMode(CalculatorMode.ProgrammingPlus);

        var vm = Assert.IsType<ProgrammingPlusViewModel>(shell.ActiveView);
        Assert.True(vm.ShowProgramming);
        Assert.True(vm.AiPanel.IsExpanded);
        Assert.True(vm.AiPanel.HasProvider);
    }

    [Fact]
    public async Task Effort_and_ask_stream_the_reply_in_and_show_the_program_as_preview_blocks()
    {
        var vm = Create(AtStandIn());
        vm.AiPanel.SetEffortCommand.Execute(LlmEffort.High);
        var updates = 0;
        // Counts property changes on each message as it is added. More than two updates on the
        // reply shows that its text arrived in several pieces rather than all at once.
        vm.AiPanel.Messages.CollectionChanged += (_, e) =>
        {
            foreach (AiChatMessage m in e.NewItems ?? Array.Empty<AiChatMessage>())
                m.PropertyChanged += (_, _) => updates++;
        };

        await Generated(vm, "double a number");

        Assert.False(vm.AiPanel.IsStreaming);
        Assert.Equal(string.Empty, vm.AiPanel.Input);
        Assert.True(vm.AiPanel.Messages[0].IsUser);
        Assert.True(vm.AiPanel.Messages[1].IsAssistant);
        // The full reply is what LlmServer.Reply returns for the request, with a trailing newline.
        Assert.Equal(LlmServer.Reply("double a number") + "\n", vm.AiPanel.Messages[1].Text);
        Assert.True(updates > 2);
        Assert.Equal("generated", vm.AiPanel.PreviewName);
        // The generated program splits into three preview blocks, and the second block is labelled
        // with the quoted request.
        Assert.Equal(3, vm.AiPanel.PreviewBlocks.Count);
        Assert.Equal("\"double a number\"", vm.AiPanel.PreviewBlocks[1].Label);
    }

    [Fact]
    public async Task Stop_ends_the_stream_early_and_keeps_what_came_in()
    {
        var vm = Create(AtStandIn());
        vm.AiPanel.Input = "double a number";
        // The send is started without awaiting it, so the stream can be stopped midway.
        var send = vm.AiPanel.SendAsync();
        // Waits in 10 ms steps, at most 500 times, until the assistant's message has some text, so
        // the stop happens mid-stream.
        for (var i = 0; i < 500 && (vm.AiPanel.Messages.Count < 2 || vm.AiPanel.Messages[1].Text.Length == 0); i++)
            await Task.Delay(10);
        Assert.True(vm.AiPanel.IsStreaming);

        vm.AiPanel.StopCommand.Execute(null);
        await send;

        Assert.False(vm.AiPanel.IsStreaming);
        Assert.StartsWith("SEQUENCE generated(x)", vm.AiPanel.Messages[1].Text);
        // The kept text is only part of the full reply, and a final "Stopped." message follows. A
        // partial program does not count as a generation.
        Assert.NotEqual(LlmServer.Reply("double a number") + "\n", vm.AiPanel.Messages[1].Text);
        Assert.Equal("Stopped.", vm.AiPanel.Messages[^1].Text);
        Assert.False(vm.AiPanel.HasGeneration);
    }

    [Fact]
    public async Task Explain_answers_in_the_chat_insert_and_run_runs_it_with_the_test_input_and_save_keeps_it()
    {
        var library = new LibraryService(Directory.CreateTempSubdirectory("meldero-prgplus").FullName);
        library.EnsureDefaultSource();
        var vm = await Generated(Create(AtStandIn(), library: library), "double a number");

        await vm.ExplainCommand.ExecuteAsync(null);
        Assert.True(vm.AiPanel.Messages[^1].IsAssistant);
        // The explanation is added as an assistant message, and the generation remains available
        // afterwards.
        Assert.StartsWith("This program has 4 lines. It starts with SEQUENCE generated(x)", vm.AiPanel.Messages[^1].Text);
        Assert.True(vm.AiPanel.HasGeneration);

        await vm.InsertAndRunCommand.ExecuteAsync(null);
        Assert.Equal(vm.AiPanel.GeneratedSource, vm.Listing.Text);
        Assert.True(vm.ShowProgramming);
        Assert.True(vm.Recorder.TestResultIsError);
        // The generated program takes an input x. Running it with no test value gives an error
        // naming the input.
        Assert.Equal("Input x has no value; enter one under TEST.", vm.Recorder.TestResult);

        vm.Recorder.TestInputs.Single(t => t.Name == "x").Text = "5";
        await vm.InsertAndRunCommand.ExecuteAsync(null);
        Assert.False(vm.Recorder.TestResultIsError);
        // With x = 5 the run gives 15, which matches the saved line "x * 3 -> result".
        Assert.Equal("15", (await vm.CurrentRun!).Value);

        vm.SaveGenerationCommand.Execute(null);
        var save = Assert.IsType<LibrarySaveDialogViewModel>(vm.Library!.Dialogs.Current);
        await save.SaveAsync();
        // The second rendered line of the saved "generated" sequence is its body, x * 3 -> result.
        Assert.Equal("x * 3 -> result", vm.Library.Render(library.GetSequenceFile(Assert.Single(library.List(), i => i.Name == "generated").Id)!).Split('\n')[1]);
    }

    [Fact]
    public async Task A_reply_that_does_not_validate_shows_churchs_message_instead_of_blocks()
    {
        var vm = Create(AtStandIn());
        vm.AiPanel.Input = "Explain what a sequence is";
        await vm.AiPanel.SendAsync();

        Assert.False(vm.AiPanel.HasGeneration);
        Assert.Empty(vm.AiPanel.PreviewBlocks);
        // When the reply does not validate, a message that is neither from the user nor from the
        // assistant reports the first failing line, and no preview blocks appear.
        Assert.False(vm.AiPanel.Messages[^1].IsUser || vm.AiPanel.Messages[^1].IsAssistant);
        Assert.StartsWith("Line 1: ", vm.AiPanel.Messages[^1].Text);
    }

    [Fact]
    public async Task With_the_host_stopped_send_shows_the_providers_error_and_the_panel_stays_usable()
    {
        var settings = AtStandIn();
        // Shutting the server down before Create leaves the hosts pointing at an address where
        // nothing is listening.
        _llm.Dispose();
        var vm = Create(settings);

        vm.AiPanel.Input = "double a number";
        await vm.AiPanel.SendAsync();
        vm.AiPanel.Input = "double a number";
        await vm.AiPanel.SendAsync();

        Assert.False(vm.AiPanel.IsStreaming);
        // Two sends give four messages: each user message followed by an error. The last error
        // begins with the provider's id, and the panel accepts the second send normally.
        Assert.Equal(4, vm.AiPanel.Messages.Count);
        Assert.StartsWith("llm.anthropic: ", vm.AiPanel.Messages[^1].Text);
        Assert.False(vm.AiPanel.HasGeneration);
    }

    [Fact]
    public async Task With_no_provider_or_no_key_the_panel_has_no_provider_and_sends_nothing()
    {
        var settings = AtStandIn();
        var keys = new Secrets();
        var vm = Create(settings, keys);
        // An empty secret store means no provider is found, and a send then adds no messages at
        // all.
        Assert.False(vm.AiPanel.HasProvider);
        vm.AiPanel.Input = "double a number";
        await vm.AiPanel.SendAsync();
        Assert.Empty(vm.AiPanel.Messages);

        await keys.WriteAsync("llm.openai.apikey", "k", CancellationToken.None);
        // After a key is written, FindProviderAsync has to be called again for the panel to detect
        // it.
        await vm.AiPanel.FindProviderAsync();
        Assert.True(vm.AiPanel.HasProvider);

        settings.LlmHosts.Clear();
        // With no hosts configured, a new panel has no provider even without a secret store.
        Assert.False(Create(settings).AiPanel.HasProvider);
    }

    /// <summary>The keys a secret store would hold.</summary>
    private sealed class Secrets : ISecretStore
    {
        /// <summary>
        /// Keys and values held in memory only. A missing key reads back as null.
        /// </summary>
        private readonly Dictionary<string, string> _values = new();

        public Task<string?> ReadAsync(string key, CancellationToken ct) => Task.FromResult(_values.GetValueOrDefault(key));

        public Task WriteAsync(string key, string value, CancellationToken ct)
        {
            _values[key] = value;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removing a key returns whether it existed.
        /// </summary>
        public Task DeleteAsync(string key, CancellationToken ct) => Task.FromResult(_values.Remove(key));

        public Task<IReadOnlyList<string>> EnumerateKeysAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<string>>(_values.Keys.ToList());
    }
}
