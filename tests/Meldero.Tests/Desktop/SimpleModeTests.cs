/*
 * Drives Simple mode through the keyboard map. Each key and modifier pair is turned into a command
 * by KeyboardCommandMap and executed on the machine. The test then checks the display runs, the
 * error state, the grand total and the docked tape rows.
 */
using Avalonia.Input;
using Meldero.Desktop.Input;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Xunit;

namespace Meldero.Tests.Desktop;

public sealed class SimpleModeTests
{
    private static void Type(SimpleModeViewModel vm, params (Key Key, KeyModifiers Mods)[] keys)
    {
        foreach (var (key, mods) in keys)
            vm.Machine.Execute(KeyboardCommandMap.Map(key, mods)!);
    }

    private static (Key, KeyModifiers) K(Key key, KeyModifiers mods = KeyModifiers.None) => (key, mods);

    [Fact]
    public void Typed_lines_show_result_echo_error_grand_total_and_docked_tape_rows()
    {
        var session = new DesktopTapeSession();
        var vm = new SimpleModeViewModel(new TapeViewModel(session), session, new DisplayFormatSettings());

        // Shift with OemPlus types "+", and Enter evaluates 12+3: the echo shows the input, the
        // result shows 15.
        Type(vm, K(Key.D1), K(Key.D2), K(Key.OemPlus, KeyModifiers.Shift), K(Key.D3), K(Key.Enter));
        Assert.Equal("12+3", string.Concat(vm.Display.EchoRuns.Select(t => t.Text)));
        Assert.Equal("15", string.Concat(vm.Display.ResultRuns.Select(r => r.Text)));

        // 7 ÷ 0 sets the error state with a non-empty message.
        Type(vm, K(Key.D7), K(Key.Divide), K(Key.D0), K(Key.Enter));
        Assert.True(vm.Display.HasError);
        Assert.False(string.IsNullOrEmpty(vm.Display.ErrorText));

        // A second result counts: the grand total sums both, the error adds nothing.
        Type(vm, K(Key.D2), K(Key.Multiply), K(Key.D5), K(Key.Enter));
        Assert.Equal("2", vm.Display.ItemCountText);
        Assert.Equal("25", string.Concat(vm.Display.GrandTotalRuns.Select(r => r.Text)));
        // The docked tape lists only the results, in order, 15 then 10, and its total matches the
        // display's 25.
        Assert.Equal(new[] { "15", "10" }, vm.DockedTape.Rows.Select(r => r.Value));
        Assert.Equal("25", vm.DockedTape.GrandTotalText);
    }
}
