using Meldero.Desktop.Input;

namespace Meldero.Desktop.Controls.Keypad;

/// <summary>The colour class of a key.</summary>
public enum KeycapVariant { Digit, Op, Fn, Util, Mem, Eq, Ans }

/// <summary>A drawn figure that replaces a key's label.</summary>
public enum KeyGlyph { None, Fraction, SquareRoot, Square, Power }

/// <summary>The layer a key belongs to: the base face, or the face under 2nd or 3rd.</summary>
public enum KeyLayer { Base, Second, Third }

/// <summary>
/// One key of a keypad as data: the command it sends, its look, its label and its grid cell.
/// </summary>
public sealed partial record KeyDef(
    string Id,
    CalcCommand Command,
    KeycapVariant Variant,
    string Label,
    string? SecondLabel,
    int Row,
    int Col,
    string? AutomationName = null);
