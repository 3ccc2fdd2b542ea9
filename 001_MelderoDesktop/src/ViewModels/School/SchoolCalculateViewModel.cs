using System.Collections.Generic;
using Meldero.Desktop.Controls.Keypad;
using Meldero.Desktop.Controls.Keypad.Layouts;
using Meldero.Desktop.Input;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels.Display;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>VM for the School Calculate mode surface: owns the machine, the display, the keypad layouts, and the bound format limits.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed class SchoolCalculateViewModel : System.IDisposable
{
    private bool _disposed;

    /// <summary>Initialises the mode VM with the active tape session and the display format.</summary>
    public SchoolCalculateViewModel(DesktopTapeSession session, DisplayFormatSettings format,
        IStringProvider? strings = null, TapeVisibilityState? tapeChrome = null)
    {
        // Only session and format are required. Strings and tape chrome may stay null.
        System.ArgumentNullException.ThrowIfNull(session);
        System.ArgumentNullException.ThrowIfNull(format);
        TapeChrome = tapeChrome;
        Strings = strings;
        // The formatter is built first because the machine takes it. The view pastes through this
        // same instance.
        Formatter = new DisplayNumberFormatter(format);
        var evaluator = new TapeSessionCalcEvaluator(session);
        // The machine always starts in radians.
        Machine = new SchoolCalculatorMachine(evaluator, Formatter, new SchoolExactEvaluator(), AngleMode.Radians);
        // Display and Working both wrap the one machine, so it must exist before them.
        Display = new SchoolDisplayViewModel(Machine);
        Working = new SchoolWorkingViewModel(Machine);
        SciKeys = SchoolKeypad.ScientificKeys();
        NumKeys = SchoolKeypad.Num();
        // The separator and paste setting are copied once. Later changes to format are not
        // reflected in these properties.
        DecimalSeparator = format.DecimalSeparator;
        PasteAsExpression = format.PasteAsExpression;
    }

    /// <summary>Mode controller over the tape engine.</summary>
    public SchoolCalculatorMachine Machine { get; }

    /// <summary>School display VM (main + mini).</summary>
    public SchoolDisplayViewModel Display { get; }

    /// <summary>Result trail VM for the Calculate working panel.</summary>
    public SchoolWorkingViewModel Working { get; }

    /// <summary>Scientific keypad layout.</summary>
    public IReadOnlyList<KeyDef> SciKeys { get; }

    /// <summary>Numeric keypad layout.</summary>
    public IReadOnlyList<KeyDef> NumKeys { get; }

    /// <summary>Display formatter, exposed so the view can paste through the same locale rules as typed input.</summary>
    public DisplayNumberFormatter Formatter { get; }

    /// <summary>Configured decimal separator, surfaced for clipboard parsing.</summary>
    public string DecimalSeparator { get; }

    /// <summary>Clipboard-paste setting taken from the display format.</summary>
    public bool PasteAsExpression { get; }

    /// <summary>Injected localised-string provider.</summary>
    public IStringProvider? Strings { get; }

    /// <summary>Tape chrome visibility state.</summary>
    public TapeVisibilityState? TapeChrome { get; }

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeat calls are ignored. Only Display and Working are disposed here. The machine and
        // session are left alone.
        if (_disposed) return;
        _disposed = true;
        Display.Dispose();
        Working.Dispose();
    }
}
