/*
 * Hosts a programming-calculator column that feeds keypad, button and keyboard input into the
 * recorder's machine taken from the view model. Keypads are wired on load and again on each data
 * context change, once a RecorderMachine is present. A one-second timer runs while loaded and adds
 * seconds only while visible and recording.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Meldero.Desktop.ViewModels.Programming;
using Meldero.Desktop.Input;
using Meldero.Desktop.Controls.Keypad;
using Meldero.Desktop.Controls.Keypad.Layouts;

namespace Meldero.Desktop.Views.Programming;

public partial class ProgrammingCalculatorColumnView : UserControl
{
    /// <summary>
    /// Time is counted by tick increments, so seconds while hidden or not recording are never
    /// added.
    /// </summary>
    private readonly DispatcherTimer _recClock;

    public ProgrammingCalculatorColumnView()
    {
        InitializeComponent();
        _recClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _recClock.Tick += (_, _) =>
        {
            if (IsEffectivelyVisible && ViewModel?.Recorder is { IsRecording: true } r)
                r.RecordingSeconds++;
        };
    }

    private ProgrammingViewModel? ViewModel => DataContext as ProgrammingViewModel;

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Wiring here and on data context change covers either order of the two events.
        WireKeypads();
        _recClock.Start();
        Focusable = true;
        // Tunnel routing lets this handler see keys before child controls such as buttons consume
        // them.
        AddHandler(KeyDownEvent, OnSurfaceKeyDown, RoutingStrategies.Tunnel);
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        _recClock.Stop();
        base.OnUnloaded(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        WireKeypads();
    }

    private void WireKeypads()
    {
        // Without a view model whose machine is a RecorderMachine, the keypads are left unwired.
        if (ViewModel?.Recorder?.Machine is not RecorderMachine machine) return;

        if (this.FindControl<KeypadControl>("PART_SciKeypad") is { } sci)
        {
            sci.CommandSink = machine;
            sci.StringProvider = ViewModel.Strings;
            sci.Keys = ProgrammingKeypad.Sci();
        }
        if (this.FindControl<KeypadControl>("PART_NumKeypad") is { } num)
        {
            num.CommandSink = machine;
            num.StringProvider = ViewModel.Strings;
            num.Keys = ProgrammingKeypad.Num();
        }
    }

    private void OnProgramKey(object? sender, RoutedEventArgs e)
    {
        if (ViewModel?.Recorder is not { } recorder) return;
        // Buttons name their function by a string Tag; untagged senders are ignored.
        if (sender is not Button { Tag: string function }) return;

        // Other tags pass through unchanged, so a Tag "gto" becomes Function("gto").
        CalcCommand command = function switch
        {
            "sto" => new CalcCommand.Function("store"),
            "rcl" => new CalcCommand.Recall(),
            "lbl" => new CalcCommand.Function("label"),
            _ => new CalcCommand.Function(function),
        };
        recorder.Machine.Execute(command);
    }

    private void OnSurfaceKeyDown(object? sender, KeyEventArgs e)
    {
        if (ViewModel?.Recorder is not { } recorder) return;
        // While an entry is pending, only Enter and Escape are acted on; other keys are not routed
        // to the machine.
        if (recorder.IsPendingEntryOpen)
        {
            if (e.Key == Key.Enter) { recorder.ConfirmPending(); e.Handled = true; }
            else if (e.Key == Key.Escape) { recorder.CancelPending(); e.Handled = true; }
            return;
        }
        KeyboardCommandMap.Route(e, recorder.Machine);
    }
}
