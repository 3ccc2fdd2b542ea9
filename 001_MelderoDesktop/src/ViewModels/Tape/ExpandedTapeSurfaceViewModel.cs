using System;
using System.Collections.Generic;
using Meldero.Desktop.Connectors;
using Meldero.Desktop.Controls.Keypad;
using Meldero.Desktop.Controls.Keypad.Layouts;
using Meldero.Desktop.Input;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels.Display;
using Meldero.Desktop.ViewModels.Keypad;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Display;

namespace Meldero.Desktop.ViewModels.Tape;

/// <summary>
/// The expanded calculator, composed: keys dispatch to the active calculator, the display renders
/// that calculator, and the tape pane renders the tape over it.
///
/// <para>A supplied calculator pane (for example one carrying a mode calculator) is reused as is;
/// otherwise a simple calculator is built over the tape session.</para>
/// </summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class ExpandedTapeSurfaceViewModel : IDisposable
{
    private readonly DisplayViewModel _display;
    private readonly Action<decimal, int>? _syncGrandTotal;
    private readonly bool _ownsDisplay;
    private bool _disposed;

    /// <summary>
    /// Build a calculator with a machine, its own display, and an expanded tape pane over it.
    /// The tape pane is created here and disposed with this view-model.
    /// </summary>
    public ExpandedTapeSurfaceViewModel(
        TapeViewModel tape,
        DesktopTapeSession session,
        DisplayFormatSettings format,
        IStringProvider? strings = null,
        ExpandedTapePrinter? printer = null,
        TapeCurrencyViewModel? currency = null)
        : this(
            new ExpandedTapeViewModel(tape, session, ConfigFrom(format), printer, currency, null),
            session,
            format,
            strings,
            null)
    {
        // Set after the chained constructor has already subscribed and synced, so that constructor
        // must not depend on ownership.
        OwnsTapePane = true;
    }

    /// <summary>
    /// Compose a body around an <em>existing</em> tape pane. The pane is not owned here; Dispose
    /// only detaches the event handlers.
    /// </summary>
    public ExpandedTapeSurfaceViewModel(
        ExpandedTapeViewModel tapePane, DesktopTapeSession machineSession,
        DisplayFormatSettings format, IStringProvider? strings = null,
        CompactCalculatorPane? calculator = null)
    {
        Tape = tapePane ?? throw new ArgumentNullException(nameof(tapePane));
        ArgumentNullException.ThrowIfNull(machineSession);
        ArgumentNullException.ThrowIfNull(format);
        Strings = strings;
        var pane = calculator ?? BuildSimplePane(machineSession, format);
        Machine = pane.Machine;
        _display = pane.Display;
        Keys = pane.Keys;
        DisplayKind = pane.Kind;
        DecimalSeparator = pane.DecimalSeparator;
        _syncGrandTotal = pane.SyncGrandTotal;
        ModeCalculatorContent = pane.ModeCalculatorViewModel;
        // The display is disposed only when the pane carries no mode calculator, whether the pane
        // was supplied or built here. With a mode calculator present, the display is left alone.
        _ownsDisplay = pane.ModeCalculatorViewModel is null;

        // Both handlers are removed in Dispose. Otherwise the tape keeps this instance reachable
        // and keeps driving Machine.
        Tape.StatsChanged += OnTapeStatsChanged;
        Tape.RecallRequested += OnTapeRecallRequested;
        // A tape that already carries a total announces it once, so the calculator starts in step.
        _syncGrandTotal?.Invoke(Tape.GrandTotalValue, Tape.ItemsCount);
    }

    /// <summary>
    /// Each stats change pushes the grand total and item count together. Nothing is pushed when the
    /// pane has no sync delegate.
    /// </summary>
    private void OnTapeStatsChanged(object? sender, EventArgs e) =>
        _syncGrandTotal?.Invoke(Tape.GrandTotalValue, Tape.ItemsCount);

    /// <summary>
    /// A recalled tape value enters the calculator as a command, like a key press.
    /// </summary>
    private void OnTapeRecallRequested(object? sender, decimal value) =>
        Machine.Execute(new CalcCommand.RecallValue(value));

    /// <summary>The tape surface: the whole tape pane.</summary>
    public ExpandedTapeViewModel Tape { get; }

    /// <summary>The machine the keys drive.</summary>
    public ICalculatorInput Machine { get; }

    /// <summary>The body's display, rendered over <see cref="Machine"/>.</summary>
    public DisplayViewModel Display => _display;

    /// <summary>The body's keypad.</summary>
    public IReadOnlyList<KeyDef> Keys { get; }

    /// <summary>The body's display style.</summary>
    public CompactDisplayKind DisplayKind { get; }

    /// <summary>The carried mode calculator content, or null when the pane has none.</summary>
    public object? ModeCalculatorContent { get; }

    /// <summary>The decimal separator of the calculator pane.</summary>
    public string? DecimalSeparator { get; }

    /// <summary>
    /// Optional string provider for host chrome text.
    /// </summary>
    public IStringProvider? Strings { get; }

    /// <summary>
    /// True when this view-model constructed the tape pane and must dispose it.
    /// </summary>
    private bool OwnsTapePane { get; }

    /// <summary>
    /// Build a <em>new</em> simple calculator — machine, display and keypad — with the format's
    /// decimal mark.
    /// </summary>
    public static CompactCalculatorPane BuildSimplePane(
        DesktopTapeSession session,
        DisplayFormatSettings format)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(format);

        var formatter = new DisplayNumberFormatter(format);
        var machine = new SimpleCalculatorMachine(
            new TapeSessionCalcEvaluator(session),
            formatter,
            AngleMode.Degrees,
            true);
        var display = new DisplayViewModel(machine);
        // The expanded tape body uses the simple keypad layout.
        var keys = SimpleKeypad.Build();
        // The machine's own SyncGrandTotal becomes the sync delegate. There is no mode calculator,
        // so a surface built from this pane owns its display.
        return new CompactCalculatorPane(
            machine,
            display,
            keys,
            CompactDisplayKind.Simple,
            format.DecimalSeparator,
            machine.SyncGrandTotal,
            null);
    }

    /// <summary>
    /// Map the display format settings onto the tape's number format: fixed or scientific mode,
    /// digit count clamped to 0–28, the decimal mark (default '.'), and the digit grouping.
    /// </summary>
    public static NumberFormatConfig ConfigFrom(DisplayFormatSettings format)
    {
        ArgumentNullException.ThrowIfNull(format);
        // Only the first character of the separator is used. A null or empty separator falls back
        // to '.'.
        var dec = string.IsNullOrEmpty(format.DecimalSeparator) ? '.' : format.DecimalSeparator[0];
        var (sep, use) = format.Grouping switch
        {
            DigitGrouping.Comma => (',', true),
            DigitGrouping.Dot => ('.', true),
            DigitGrouping.Space => (' ', true),
            _ => (',', false),
        };
        return new NumberFormatConfig(
            format.Mode == DisplayNumberMode.Fix
                ? DisplayMode.Fix
                : DisplayMode.Norm,
            Math.Clamp(format.FixDigits, 0, 28),
            RoundingMode.Down,
            dec,
            sep,
            format.GroupingSize > 0 ? format.GroupingSize : 3,
            use);
    }

    /// <summary>Unsubscribe from the tape and dispose what this view-model owns.</summary>
    public void Dispose()
    {
        // Repeated calls do nothing, so each handler is removed and each owned object disposed at
        // most once.
        if (_disposed) return;
        _disposed = true;
        Tape.StatsChanged -= OnTapeStatsChanged;
        Tape.RecallRequested -= OnTapeRecallRequested;
        if (_ownsDisplay) _display.Dispose();
        // The tape pane is disposed last, after its handlers are gone.
        if (OwnsTapePane) Tape.Dispose();
    }
}
