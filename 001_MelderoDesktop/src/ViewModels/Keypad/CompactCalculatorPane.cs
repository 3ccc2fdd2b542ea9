using Meldero.Desktop.Controls.Keypad;
using Meldero.Desktop.Input;
using Meldero.Desktop.ViewModels.Display;
using Meldero.Desktop.ViewModels.Tape;

namespace Meldero.Desktop.ViewModels.Keypad;

/// <summary>
/// The calculator beside the expanded tape: its machine, display and keys, how it shows, and
/// how it takes the tape's grand total; a mode calculator's own view model rides along when it has one.
/// </summary>
public sealed record CompactCalculatorPane(
    ICalculatorInput Machine,
    DisplayViewModel Display,
    IReadOnlyList<KeyDef> Keys,
    CompactDisplayKind Kind,
    string? DecimalSeparator,
    Action<decimal, int>? SyncGrandTotal,
    object? ModeCalculatorViewModel);
