using Meldero.Desktop.Input;

namespace Meldero.Desktop.Controls.Keypad;

/// <summary>The colour class of a key.</summary>
public enum KeycapVariant { Digit, Op, Fn, Util, Mem, Eq, Ans }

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
    string? SecondLabel = null,
    int Row = 0,
    int Col = 0,
    string? AutomationName = null,
    string? LabelKey = null,
    KeyGlyph GlyphKind = KeyGlyph.None);
