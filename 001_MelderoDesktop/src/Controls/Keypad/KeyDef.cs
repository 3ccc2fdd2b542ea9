using Meldero.Desktop.Input;

namespace Meldero.Desktop.Controls.Keypad;

/// <summary>The colour class of a key.</summary>
public enum KeycapVariant { Digit, Op, Fn, Util, Mem, Eq, Ans }

/// <summary>The plane a key belongs to: Base shows on the keypad; the others act after SHIFT, 2nd or CTRL.</summary>
public enum KeyLayer { Base, Second, Shift, Third }

/// <summary>A drawn figure that replaces a key's label.</summary>
public enum KeyGlyph { None, Fraction, SquareRoot, Square, Power }

/// <summary>
/// One key of a keypad as data: the command it sends, its look, its label and its grid cell.
/// </summary>
public sealed record KeyDef(
    string Id,
    CalcCommand Command,
    KeycapVariant Variant,
    string Label,
    string? SecondLabel,
    int Row,
    int Col,
    string? AutomationName = null,
    KeyLayer Layer = KeyLayer.Base,
    KeyGlyph Glyph = KeyGlyph.None,
    string? GlyphLocalization = null,
    string? AltAdorner = null,
    string? ShiftTitle = null,
    string? AltGlyph = null,
    bool IsShiftAware = false);
