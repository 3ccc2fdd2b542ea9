/*
 * SimpleModeViewModel builds a SimpleCalculatorMachine that evaluates through the tape session and
 * exposes its display, the simple keypad and a docked tape. It listens to the machine's Changed
 * event and copies each newly committed result onto the docked tape. Dispose unhooks that handler
 * and disposes the display.
 */
using System;
using System.Collections.Generic;
using Meldero.Desktop.Controls.Keypad;
using Meldero.Desktop.Controls.Keypad.Layouts;
using Meldero.Desktop.Input;
using Meldero.Desktop.Tape;

namespace Meldero.Desktop.ViewModels;

[Build.ReactorObfuscation(Exclude = true)]
public sealed class SimpleModeViewModel : IDisposable
{
    private readonly SimpleCalculatorMachine _machine;
    /// <summary>
    /// This tracks the machine's item count at the last change seen, so only growth counts as a new
    /// commit.
    /// </summary>
    private int _lastCommittedItemCount;
    private bool _disposed;

    public SimpleModeViewModel(
        TapeViewModel tape,
        DesktopTapeSession session,
        DisplayFormatSettings format,
        Meldero.Engine.Leibniz.IStringProvider? strings = null,
        TapeVisibilityState? tapeChrome = null)
    {
        Tape = tape ?? throw new ArgumentNullException(nameof(tape));
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(format);
        TapeChrome = tapeChrome;
        Strings = strings;
        Formatter = new DisplayNumberFormatter(format);

        var evaluator = new TapeSessionCalcEvaluator(session);
        _machine = new SimpleCalculatorMachine(evaluator, Formatter);
        Machine = _machine;
        Display = new global::Meldero.Desktop.ViewModels.Display.DisplayViewModel(_machine);
        DockedTape = new DockedTapeViewModel(Formatter, tapeChrome?.ExpandCommand);
        Keys = SimpleKeypad.Build();
        DecimalSeparator = format.DecimalSeparator;
        PasteAsExpression = format.PasteAsExpression;
        // The count is seeded before subscribing, so items already in the machine are not appended
        // to the docked tape again.
        _lastCommittedItemCount = _machine.State.ItemCount;
        _machine.Changed += OnMachineChanged;
    }

    public TapeViewModel Tape { get; }
    public ICalculatorInput Machine { get; }
    public global::Meldero.Desktop.ViewModels.Display.DisplayViewModel Display { get; }
    public DockedTapeViewModel DockedTape { get; }
    public TapeVisibilityState? TapeChrome { get; }
    public IReadOnlyList<KeyDef> Keys { get; }
    public DisplayNumberFormatter Formatter { get; }
    public string DecimalSeparator { get; }
    public bool PasteAsExpression { get; }
    public Meldero.Engine.Leibniz.IStringProvider? Strings { get; }

    private void OnMachineChanged(object? sender, CalcInputChanged e)
    {
        var state = e.State;
        // If the count stays the same or drops, for example from 4 to 0, only the baseline is
        // reset. A later change from 0 to 1 then appends a result.
        if (state.ItemCount <= _lastCommittedItemCount)
        {
            _lastCommittedItemCount = state.ItemCount;
            return;
        }

        _lastCommittedItemCount = state.ItemCount;
        DockedTape.AppendResultText(state.DisplayValue.Text, state.DisplayValue.IsNegative);
        // When the grand total is inactive, its text is cleared with an empty string rather than
        // left stale.
        DockedTape.SetGrandTotalText(state.GrandTotalActive ? state.GrandTotal.Text : string.Empty);
    }

    public void Dispose()
    {
        // The guard makes a repeated Dispose a no-op, so the handler is removed and the display
        // disposed only once.
        if (_disposed)
            return;
        _disposed = true;
        _machine.Changed -= OnMachineChanged;
        Display.Dispose();
    }
}
