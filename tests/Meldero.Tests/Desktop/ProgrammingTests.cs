/*
 * Tests Programming mode end to end through its view model, which is built over the program's own
 * desktop connectors. A program can be recorded as calculator keys, where prompts and recalls ask
 * for a variable name through the recorder's pending entry. It can also be typed or edited as
 * listing text or as blocks, then run, test-run or debugged. Runs are awaited through their
 * commands or through RunProgramAsync. The debugger pauses and steps on background work, so those
 * tests poll with Until instead of awaiting a single call.
 */
using Meldero.Desktop.Connectors;
using Meldero.Desktop.Input;
using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels.Programming;
using Meldero.Engine.Leibniz;
using Xunit;

namespace Meldero.Tests.Desktop;

/// <summary>Programming mode through its view model, made as the App makes it (with the program's connectors).</summary>
public sealed class ProgrammingTests
{
    private static ProgrammingViewModel Create()
    {
        // Each call gets a new temporary subdirectory from Directory.CreateTempSubdirectory, so
        // the tests do not share whatever the connectors keep on disk.
        var connectors = new DesktopConnectors(new SettingsRoot(), Directory.CreateTempSubdirectory("meldero-prog").FullName);
        return new ProgrammingViewModel(connectors.Registry, connectors.Context);
    }

    /// <summary>
    /// Sends keys straight to the recorder's calculator machine, as button presses would, so
    /// recording and display react as they do in the App.
    /// </summary>
    private static void Keys(ProgrammingViewModel vm, params CalcCommand[] commands)
    {
        foreach (var command in commands)
            vm.Recorder.Machine.Execute(command);
    }

    /// <summary>
    /// PROMPT and RCL open an entry for a variable name; this asserts that one is open, types the
    /// name into it and confirms it, so the next key goes to a new step.
    /// </summary>
    private static void Pending(ProgrammingViewModel vm, string argument)
    {
        Assert.True(vm.Recorder.IsPendingEntryOpen);
        vm.Recorder.PendingArgument = argument;
        vm.Recorder.ConfirmPending();
    }

    /// <summary>PROMPT A, then RCL A × 2 + 1, DISPLAY: the recorded program.</summary>
    private static ProgrammingViewModel Recorded()
    {
        var vm = Create();
        vm.Recorder.StartRecordingCommand.Execute(null);
        // PROMPT becomes step 0, and the RCL A × 2 + 1 keys up to DISPLAY become the second step.
        Keys(vm, new CalcCommand.Function("prompt"));
        Pending(vm, "A");
        Keys(vm, new CalcCommand.Recall());
        Pending(vm, "A");
        Keys(vm, new CalcCommand.Operator(OperatorKind.Multiply), new CalcCommand.Digit(2),
            new CalcCommand.Operator(OperatorKind.Add), new CalcCommand.Digit(1), new CalcCommand.Function("display"));
        vm.Recorder.ConfirmPending();
        vm.Recorder.StopRecordingCommand.Execute(null);
        return vm;
    }

    /// <summary>
    /// Polls every 10 ms for up to 500 rounds, about five seconds, then asserts the condition. A
    /// debugger that never pauses fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++)
            await Task.Delay(10);
        Assert.True(condition());
    }

    [Fact]
    public async Task Record_prompt_calculation_and_display_then_test_run()
    {
        var vm = Recorded();

        Assert.Equal(2, vm.Recorder.Steps.Count);
        Assert.True(vm.Recorder.Steps[0].IsPrompt);
        Assert.True(vm.Recorder.Steps[1].IsAmberTint);
        Assert.Contains(vm.Recorder.Steps[1].Parts, p => p.IsChip && p.Text == "A");

        // With no test input typed for A, the test run stops at the prompt and reports it as an
        // error naming PROMPT A.
        await vm.Recorder.RunTestCommand.ExecuteAsync(null);
        Assert.True(vm.Recorder.TestResultIsError);
        Assert.Contains("PROMPT A", vm.Recorder.TestResult);

        vm.Recorder.TestInputs.Single(t => t.Name == "A").Text = "5";
        await vm.Recorder.RunTestCommand.ExecuteAsync(null);
        Assert.False(vm.Recorder.TestResultIsError);
        // With A = 5 the recorded step gives 5 × 2 + 1 = 11.
        Assert.Equal("11", vm.Recorder.TestResult);
    }

    [Fact]
    public async Task Listing_shows_the_church_text_runs_edits_and_reports_syntax_errors()
    {
        var vm = Recorded();
        vm.ShowListingCommand.Execute(null);
        Assert.True(vm.ShowDebugPanes);
        Assert.Equal("PROMPT -> A\nDISPLAY A * 2 + 1\n", vm.Listing.Text);

        vm.Recorder.TestInputs[0].Text = "5";
        // The listing holds a single "2", so the edited program displays 5 × 3 + 1 = 16, and it
        // reads A from the recorder's test input.
        vm.Listing.Text = vm.Listing.Text.Replace("2", "3");
        await vm.RunCommand.ExecuteAsync(null);
        Assert.Contains(vm.Debugger.VisibleConsoleLines, l => l.Kind == DebugConsoleLineKind.Output && l.Text == "16");

        vm.Listing.Text = "PROMPT -> A\nA + -> x\n";
        var result = await vm.RunProgramAsync(debug: false);
        Assert.Equal("Line 2: Syntax error: unexpected token '->'.", result.Error);
        Assert.Equal(2, vm.Listing.ErrorLine);
    }

    [Fact]
    public void Blocks_edit_move_cut_paste_and_delete_go_back_to_the_listing()
    {
        var vm = Recorded();
        Assert.Equal(new[] { "PROMPT", "DISPLAY" }, vm.Listing.Blocks.Select(b => b.Tag));

        // Block 1 is DISPLAY; its first edit field holds the displayed expression, and applying
        // the edit writes it back into the listing text.
        vm.Listing.Blocks[1].EditCommand.Execute(null);
        vm.EditFields[0].Value = "A + 100";
        vm.ApplyBlockEditCommand.Execute(null);
        Assert.Equal("PROMPT -> A\nDISPLAY A + 100\n", vm.Listing.Text);

        vm.Listing.Blocks[1].MoveUpCommand.Execute(null);
        Assert.Equal("DISPLAY A + 100\nPROMPT -> A\n", vm.Listing.Text);

        // After the move, block 0 is DISPLAY, so the cut leaves only the PROMPT line.
        vm.Listing.Blocks[0].CutCommand.Execute(null);
        Assert.Equal("PROMPT -> A\n", vm.Listing.Text);
        // Paste on block 0 puts the cut DISPLAY block back after that block, not before it.
        vm.Listing.Blocks[0].PasteCommand.Execute(null);
        Assert.Equal("PROMPT -> A\nDISPLAY A + 100\n", vm.Listing.Text);

        vm.Listing.Blocks[0].DeleteCommand.Execute(null);
        Assert.Equal("DISPLAY A + 100\n", vm.Listing.Text);
    }

    [Fact]
    public async Task Debug_stops_at_a_breakpoint_shows_variables_steps_goes_and_stops_a_loop()
    {
        var vm = Create();
        vm.Listing.Text = "PROMPT -> A\nA * 2 -> B\nDISPLAY B + 1\nDISPLAY B\n";
        vm.Recorder.TestInputs[0].Text = "5";
        vm.SelectDebugCommand.Execute(null);
        // The breakpoint is on the first DISPLAY line, so the run pauses before it with A = 5 and
        // B = 5 × 2 = 10 already set.
        vm.Listing.ToggleBreakpoint(3);
        Assert.Single(vm.Debugger.BreakpointRows);

        vm.DebugGoCommand.Execute(null);
        await Until(() => vm.Debugger.PausedLine == 3);
        Assert.Contains(vm.Debugger.VariableRows, r => r.Name == "A" && r.Value == "5");
        Assert.Contains(vm.Debugger.VariableRows, r => r.Name == "B" && r.Value == "10");
        Assert.Single(vm.Debugger.StackFrameRows);

        vm.Debugger.StepCommand.Execute(null);
        await Until(() => vm.Debugger.PausedLine == 4);
        vm.DebugGoCommand.Execute(null);
        // CurrentRun is the task of the run Go started, so awaiting it waits for that run to
        // finish.
        var done = await vm.CurrentRun!;
        Assert.Equal(new[] { "11", "10" }, done.Output);

        // This loop never ends by itself, so only Stop can end the run, which must then report
        // Cancelled instead of output or an error.
        vm.Listing.Text = "0 -> n\nREPEAT WHILE TRUE\n    n + 1 -> n\nEND\n";
        vm.Listing.ToggleBreakpoint(3);
        var loop = vm.RunProgramAsync(debug: true);
        await Task.Delay(100);
        vm.Debugger.StopCommand.Execute(null);
        var stopped = await loop;
        Assert.Equal(RunStatus.Cancelled, stopped.Status);
    }

    [Fact]
    public async Task A_returned_value_shows_on_the_success_line()
    {
        var vm = Create();
        vm.Listing.Text = "SEQUENCE triple(x)\nRETURN x * 3\nEND\n";
        // A SEQUENCE parameter gets its own test input, found by name. Its RETURN value 2.5 × 3 =
        // 7.5 appears on the last success line.
        vm.Recorder.TestInputs.Single(t => t.Name == "x").Text = "2.5";

        await vm.RunCommand.ExecuteAsync(null);

        Assert.Equal("Done. Returned 7.5.", vm.Debugger.VisibleConsoleLines.Last(l => l.Kind == DebugConsoleLineKind.StatusOk).Text);
    }

    [Fact]
    public async Task Sto_rcl_and_label_statements_run_as_the_assignments_they_stand_for()
    {
        var vm = Create();
        // STO 4 -> x sets x, CHECKPOINT leaves the values alone, and RCL x -> y copies x to y, so
        // the program displays 4 × 2 = 8.
        vm.Listing.Text = "STO 4 -> x\nCHECKPOINT here\nRCL x -> y\nDISPLAY y * 2\n";

        var result = await vm.RunProgramAsync(debug: false);

        Assert.Null(result.Error);
        Assert.Equal("8", Assert.Single(result.Output));
    }

    [Fact]
    public async Task Runtime_error_shows_the_engine_message_and_its_line()
    {
        var vm = Create();
        // nosuch is a function the engine does not know. The failure carries the line of the
        // failing statement and a failure line on the console.
        vm.Listing.Text = "1 -> a\nDISPLAY nosuch(a)\n";

        var result = await vm.RunProgramAsync(debug: false);

        Assert.True(result.Failed);
        Assert.StartsWith("Line 2: ", result.Error);
        Assert.Contains(vm.Debugger.VisibleConsoleLines, l => l.Kind == DebugConsoleLineKind.StatusFail);
    }

    [Fact]
    public async Task Times_ten_to_the_power_after_a_number_multiplies_it()
    {
        var vm = Create();
        // exp10 after 2 and then 3 gives 2 × 10³ = 2000; the display result is polled because it
        // may not be set at once.
        Keys(vm, new CalcCommand.Digit(2), new CalcCommand.Function("exp10"), new CalcCommand.Digit(3), new CalcCommand.Equal());
        await Until(() => vm.Recorder.DisplayResult == "2000");
    }

    [Fact]
    public async Task A_failed_calculation_shows_its_error_on_the_display()
    {
        var vm = Create();
        Keys(vm, new CalcCommand.Digit(1), new CalcCommand.Operator(OperatorKind.Divide), new CalcCommand.Digit(0), new CalcCommand.Equal());
        await Until(() => vm.Recorder.DisplayResult == "E3005-DIV-BY-ZERO");
    }

    [Fact]
    public async Task A_recorded_power_past_the_decimal_range_tests_to_the_overflow_error()
    {
        var vm = Create();
        vm.Recorder.StartRecordingCommand.Execute(null);
        Keys(vm, new CalcCommand.Digit(2), new CalcCommand.Template(TemplateKind.Power), new CalcCommand.Digit(9), new CalcCommand.Digit(6), new CalcCommand.Equal());
        await vm.Recorder.RunTestCommand.ExecuteAsync(null);
        Assert.True(vm.Recorder.TestResultIsError);
        Assert.Equal("Line 1: E3002-DECIMAL-OVERFLOW: 2 ^ 96", vm.Recorder.TestResult);
    }
}
