/*
 * Provides two calculator keypads as data: a scientific pad and a numeric pad, each returned as a
 * new array of KeyDef records on every call. Each record pairs a key id with the CalcCommand it
 * sends, a keycap style, a label, a zero-based row and column, and optional extras such as spoken
 * text, a localization key or an alternate glyph. Entries with a Layer argument repeat a base
 * key's row and column. The numeric pad is a 4×5 grid; its Third-layer entries sit on 8, 4, 6 and
 * 2, and the "▲◀▶▼" on those entries matches each digit's AltGlyph. The ids "lparen" and "rparen"
 * occur in both pads, with different keycap variants.
 */
using System.Collections.Generic;
using Meldero.Desktop.Input;

namespace Meldero.Desktop.Controls.Keypad.Layouts;

/// <summary>
/// The school scientific keypad as <see cref="KeyDef"/> data.
/// </summary>
public static class SchoolKeypad
{
    /// <summary>
    /// Builds a fresh array each call, so callers never share one list. The first 24 entries fill a
    /// 4×6 grid, with six keys in each of rows 0 through 3. The last four are layer entries placed
    /// on base keys: Shift entries on sin (1,0), cos (1,1) and tan (1,2), and a Third entry also on
    /// tan (1,2). Tan therefore has three commands: tan, atan and cot. Its ShiftTitle "tan⁻¹" and
    /// AltGlyph "cot" repeat the labels of the Shift and Third entries. Both parenthesis keys send
    /// an argument-free Paren command; only their id and label differ.
    /// </summary>
    public static IReadOnlyList<KeyDef> ScientificKeys() => new[]
    {
        // Base row 1.
        new KeyDef("frac", new CalcCommand.Template(TemplateKind.Fraction), KeycapVariant.Fn, "x/y", null, 0, 0, Glyph: KeyGlyph.Fraction, AltAdorner: "fraction template"),
        new KeyDef("rootn", new CalcCommand.Template(TemplateKind.Root), KeycapVariant.Fn, "√", null, 0, 1, Glyph: KeyGlyph.SquareRoot, AltAdorner: "square root template"),
        new KeyDef("sqr", new CalcCommand.Square(), KeycapVariant.Fn, "x²", null, 0, 2, Glyph: KeyGlyph.Square, AltAdorner: "square"),
        new KeyDef("pow", new CalcCommand.Template(TemplateKind.Power), KeycapVariant.Fn, "xⁿ", null, 0, 3, Glyph: KeyGlyph.Power, AltAdorner: "power template"),
        new KeyDef("log", new CalcCommand.Function("log"), KeycapVariant.Fn, "log", null, 0, 4, AltAdorner: "log base ten"),
        new KeyDef("ln", new CalcCommand.Function("ln"), KeycapVariant.Fn, "ln", null, 0, 5, AltAdorner: "natural log"),
        // Base row 2.
        // The trig keys carry their inverse as the shift title.
        new KeyDef("sin", new CalcCommand.Function("sin"), KeycapVariant.Fn, "sin", null, 1, 0, AltAdorner: "sine", ShiftTitle: "sin⁻¹", IsShiftAware: true),
        new KeyDef("cos", new CalcCommand.Function("cos"), KeycapVariant.Fn, "cos", null, 1, 1, AltAdorner: "cosine", ShiftTitle: "cos⁻¹", IsShiftAware: true),
        // COT shows as the tan key's alternate glyph.
        new KeyDef("tan", new CalcCommand.Function("tan"), KeycapVariant.Fn, "tan", null, 1, 2, AltAdorner: "tangent", ShiftTitle: "tan⁻¹", AltGlyph: "cot", IsShiftAware: true),
        new KeyDef("lparen", new CalcCommand.Paren(), KeycapVariant.Fn, "(", null, 1, 3, AltAdorner: "open parenthesis"),
        new KeyDef("rparen", new CalcCommand.Paren(), KeycapVariant.Fn, ")", null, 1, 4, AltAdorner: "close parenthesis"),
        new KeyDef("exp10", new CalcCommand.Function("exp10"), KeycapVariant.Fn, "×10ˣ", null, 1, 5, AltAdorner: "times ten to the power"),
        // Base row 3.
        new KeyDef("pi", new CalcCommand.Function("pi"), KeycapVariant.Fn, "π", null, 2, 0, AltAdorner: "pi"),
        new KeyDef("e", new CalcCommand.Function("e"), KeycapVariant.Fn, "e", null, 2, 1, AltAdorner: "euler's number"),
        new KeyDef("integral", new CalcCommand.Template(TemplateKind.Integral), KeycapVariant.Fn, "∫", null, 2, 2, AltAdorner: "integral template"),
        new KeyDef("ddx", new CalcCommand.Template(TemplateKind.Diff), KeycapVariant.Fn, "d/dx", null, 2, 3, AltAdorner: "derivative template"),
        new KeyDef("sigma", new CalcCommand.Template(TemplateKind.Sum), KeycapVariant.Fn, "Σ", null, 2, 4, AltAdorner: "summation template"),
        new KeyDef("fact", new CalcCommand.Function("factorial"), KeycapVariant.Fn, "x!", null, 2, 5, AltAdorner: "factorial"),
        // Base row 4: the system row.
        new KeyDef("shift", new CalcCommand.Shift(), KeycapVariant.Util, "SHIFT", null, 3, 0, GlyphLocalization: "keypad.shift", AltAdorner: "shift"),
        new KeyDef("alpha", new CalcCommand.Alpha(), KeycapVariant.Util, "ALPHA", null, 3, 1, GlyphLocalization: "keypad.alpha", AltAdorner: "alpha"),
        new KeyDef("ctrl", new CalcCommand.Third(), KeycapVariant.Util, "CTRL", null, 3, 2, GlyphLocalization: "keypad.ctrl", AltAdorner: "blue alternate function modifier"),
        new KeyDef("sd", new CalcCommand.ToggleSD(), KeycapVariant.Util, "S⇔D", null, 3, 3, GlyphLocalization: "keypad.toggleSD", AltAdorner: "exact decimal toggle"),
        new KeyDef("bksp", new CalcCommand.Backspace(), KeycapVariant.Util, "⌫", null, 3, 4, AltAdorner: "backspace"),
        new KeyDef("ac", new CalcCommand.AllClear(), KeycapVariant.Util, "AC", null, 3, 5, GlyphLocalization: "keypad.allClear", AltAdorner: "all clear"),

        // SHIFT layer: the inverse trig functions.
        new KeyDef("sin.shift", new CalcCommand.Function("asin"), KeycapVariant.Fn, "sin⁻¹", null, 1, 0, Layer: KeyLayer.Shift, AltAdorner: "arcsine"),
        new KeyDef("cos.shift", new CalcCommand.Function("acos"), KeycapVariant.Fn, "cos⁻¹", null, 1, 1, Layer: KeyLayer.Shift, AltAdorner: "arccosine"),
        new KeyDef("tan.shift", new CalcCommand.Function("atan"), KeycapVariant.Fn, "tan⁻¹", null, 1, 2, Layer: KeyLayer.Shift, AltAdorner: "arctangent"),

        // CTRL layer: the tertiary plane. COT sits on the tan key.
        new KeyDef("tan.ctrl", new CalcCommand.Function("cot"), KeycapVariant.Fn, "cot", null, 1, 2, Layer: KeyLayer.Third, AltAdorner: "cotangent"),
    };

    /// <summary>The numeric keypad as data.</summary>
    public static IReadOnlyList<KeyDef> Num() => new[]
    {
        new KeyDef("d7", new CalcCommand.Digit(7), KeycapVariant.Digit, "7", null, 0, 0),
        new KeyDef("d8", new CalcCommand.Digit(8), KeycapVariant.Digit, "8", null, 0, 1, AltGlyph: "▲"),
        new KeyDef("d9", new CalcCommand.Digit(9), KeycapVariant.Digit, "9", null, 0, 2),
        new KeyDef("div", new CalcCommand.Operator(OperatorKind.Divide), KeycapVariant.Op, "÷", null, 0, 3, AltAdorner: "divide"),
        new KeyDef("mul", new CalcCommand.Operator(OperatorKind.Multiply), KeycapVariant.Op, "×", null, 0, 4, AltAdorner: "multiply"),
        new KeyDef("d4", new CalcCommand.Digit(4), KeycapVariant.Digit, "4", null, 1, 0, AltGlyph: "◀"),
        new KeyDef("d5", new CalcCommand.Digit(5), KeycapVariant.Digit, "5", null, 1, 1),
        new KeyDef("d6", new CalcCommand.Digit(6), KeycapVariant.Digit, "6", null, 1, 2, AltGlyph: "▶"),
        new KeyDef("sub", new CalcCommand.Operator(OperatorKind.Subtract), KeycapVariant.Op, "−", null, 1, 3, AltAdorner: "minus"),
        new KeyDef("add", new CalcCommand.Operator(OperatorKind.Add), KeycapVariant.Op, "+", null, 1, 4, AltAdorner: "plus"),
        new KeyDef("d1", new CalcCommand.Digit(1), KeycapVariant.Digit, "1", null, 2, 0),
        new KeyDef("d2", new CalcCommand.Digit(2), KeycapVariant.Digit, "2", null, 2, 1, AltGlyph: "▼"),
        new KeyDef("d3", new CalcCommand.Digit(3), KeycapVariant.Digit, "3", null, 2, 2),
        new KeyDef("lparen", new CalcCommand.Paren(), KeycapVariant.Util, "(", null, 2, 3, AltAdorner: "open parenthesis"),
        new KeyDef("rparen", new CalcCommand.Paren(), KeycapVariant.Util, ")", null, 2, 4, AltAdorner: "close parenthesis"),
        new KeyDef("d0", new CalcCommand.Digit(0), KeycapVariant.Digit, "0", null, 3, 0),
        new KeyDef("dot", new CalcCommand.DecimalPoint(), KeycapVariant.Digit, ".", null, 3, 1, AltAdorner: "decimal point"),
        new KeyDef("neg", new CalcCommand.Negate(), KeycapVariant.Digit, "±", null, 3, 2, AltAdorner: "plus minus"),
        new KeyDef("ans", new CalcCommand.Ans(), KeycapVariant.Ans, "Ans", null, 3, 3, GlyphLocalization: "keypad.ans", AltAdorner: "answer"),
        new KeyDef("exe", new CalcCommand.Equal(), KeycapVariant.Eq, "EXE", null, 3, 4, GlyphLocalization: "keypad.exe", AltAdorner: "execute"),

        // ◀▲▼▶ navigate the focused board: its CTRL (third) layer.
        new KeyDef("d8.nav", new CalcCommand.Navigate(NavigateDirection.Up), KeycapVariant.Fn, "▲", null, 0, 1, Layer: KeyLayer.Third, AltAdorner: "cursor up"),
        new KeyDef("d4.nav", new CalcCommand.Navigate(NavigateDirection.Left), KeycapVariant.Fn, "◀", null, 1, 0, Layer: KeyLayer.Third, AltAdorner: "cursor left"),
        new KeyDef("d6.nav", new CalcCommand.Navigate(NavigateDirection.Right), KeycapVariant.Fn, "▶", null, 1, 2, Layer: KeyLayer.Third, AltAdorner: "cursor right"),
        new KeyDef("d2.nav", new CalcCommand.Navigate(NavigateDirection.Down), KeycapVariant.Fn, "▼", null, 2, 1, Layer: KeyLayer.Third, AltAdorner: "cursor down"),
    };
}
