/*
 * Defines the two key grids of an on-screen calculator keypad as flat lists of KeyDef records: one
 * scientific grid and one numeric grid. Each record pairs an id with the CalcCommand it issues, a
 * keycap style, a label and a grid cell, plus optional glyph, alternate labels and a description.
 * A key's alternate functions are extra records in the same list that reuse the base key's cell
 * but carry KeyLayer.Second or KeyLayer.Third. A consumer can therefore find what a press means by
 * matching cell and active layer. The class holds no state, and the two builders are independent
 * of each other.
 */
using Meldero.Desktop.Input;

namespace Meldero.Desktop.Controls.Keypad.Layouts;

/// <summary>
/// Layouts du clavier Meldero.
/// Sci (5 rangées) :
/// R0 — templates (fraction, racine, carré, puissance), log, ln
/// R1 — sin cos tan sinh eˣ 10ˣ
/// R2 — π e i ∫ d/dx Σ
/// R3 — x! nCr nPr |x| ENG →
/// R4 — 2nd ALPHA 3rd S⇔D ⌫ AC
/// Num (4 rangées) :
/// R0 — 7 8 9 ÷ ×
/// R1 — 4 5 6 − +
/// R2 — 1 2 3 ( )
/// R3 — 0 . ± Ans EXE
/// Les 4 flèches sont superposées à 8/4/6/2 dans la couche Third.
/// </summary>
public static class EngineerKeypad
{
    public static IReadOnlyList<KeyDef> Sci() =>
    [
        // === R0 — templates math haut-standing ===
        new("frac",   new CalcCommand.Template(TemplateKind.Fraction),KeycapVariant.Fn, "x/y",      null, 0, 0, 1, 1, Glyph: KeyGlyph.Fraction,   description: "fraction template"),
        new("rootn",  new CalcCommand.Template(TemplateKind.Root),    KeycapVariant.Fn, "√x",      null, 0, 1, 1, 1, Glyph: KeyGlyph.SquareRoot, description: "square root template"),
        new("sqr",    new CalcCommand.Square(),                        KeycapVariant.Fn, "x²",      null, 0, 2, 1, 1, Glyph: KeyGlyph.Square,     description: "square"),
        new("pow",    new CalcCommand.Template(TemplateKind.Power),   KeycapVariant.Fn, "xⁿ",      null, 0, 3, 1, 1, Glyph: KeyGlyph.Power,      description: "power template"),
        new("log",    new CalcCommand.Function("log"),                KeycapVariant.Fn, "log",     null, 0, 4, 1, 1, KeyLayer.Base,                 description: "log base ten"),
        new("ln",     new CalcCommand.Function("ln"),                 KeycapVariant.Fn, "ln",      null, 0, 5, 1, 1, KeyLayer.Base,                 description: "natural log"),

        // === R1 — fonctions ===
        new("sin",    new CalcCommand.Function("sin"),                KeycapVariant.Fn, "sin",     null, 1, 0, 1, 1, LabelSecond: "sin⁻¹", HasDegMew: true, description: "sine"),
        new("cos",    new CalcCommand.Function("cos"),                KeycapVariant.Fn, "cos",     null, 1, 1, 1, 1, LabelSecond: "cos⁻¹", HasDegMew: true, description: "cosine"),
        new("tan",    new CalcCommand.Function("tan"),                KeycapVariant.Fn, "tan",     null, 1, 2, 1, 1, LabelSecond: "tan⁻¹", LabelThird: "cot", HasDegMew: true, description: "tangent"),
        new("sinh",   new CalcCommand.Function("sinh"),                KeycapVariant.Fn, "sinh",    null, 1, 3, 1, 1, KeyLayer.Base,                 description: "hyperbolic sine"),
        new("exp",    new CalcCommand.Function("exp"),                KeycapVariant.Fn, "eˣ",      null, 1, 4, 1, 1, KeyLayer.Base,                 description: "e to the power"),
        new("exp10",  new CalcCommand.Function("exp10"),              KeycapVariant.Fn, "10ˣ",     null, 1, 5, 1, 1, KeyLayer.Base,                 description: "ten to the power"),

        // === R2 — constantes, intégral, dérivée, sigma ===
        new("pi",     new CalcCommand.Function("pi"),                KeycapVariant.Fn, "π",       null, 2, 0, 1, 1, description: "pi"),
        new("e",      new CalcCommand.Function("e"),                 KeycapVariant.Fn, "e",       null, 2, 1, 1, 1, description: "euler's number"),
        new("imag",   new CalcCommand.Function("i"),                 KeycapVariant.Fn, "i",       null, 2, 2, 1, 1, description: "imaginary unit"),
        new("integral",new CalcCommand.Template(TemplateKind.Integral),KeycapVariant.Fn, "∫",      null, 2, 3, 1, 1, description: "integral template"),
        new("ddx",    new CalcCommand.Template(TemplateKind.Diff),    KeycapVariant.Fn, "d/dx",    null, 2, 4, 1, 1, description: "derivative template"),
        new("sigma",  new CalcCommand.Template(TemplateKind.Sum),     KeycapVariant.Fn, "Σ",       null, 2, 5, 1, 1, description: "summation template"),

        // === R3 — fact, nCr, nPr, |x|, ENG, store ===
        new("fact",   new CalcCommand.Function("factorial"),         KeycapVariant.Fn, "x!",      null, 3, 0, 1, 1, description: "factorial"),
        new("ncr",    new CalcCommand.Function("nCr"),                KeycapVariant.Fn, "nCr",     null, 3, 1, 1, 1, description: "combinations"),
        new("npr",    new CalcCommand.Function("nPr"),                KeycapVariant.Fn, "nPr",     null, 3, 2, 1, 1, description: "permutations"),
        new("abs",    new CalcCommand.Function("abs"),                KeycapVariant.Fn, "|x|",     null, 3, 3, 1, 1, description: "absolute value"),
        new("eng",    new CalcCommand.Function("eng"),                KeycapVariant.Fn, "ENG",     null, 3, 4, 1, 1, KeyLayer.Base, KeyGlyph.None, "keypad.eng", description: "engineering notation"),
        new("store",  new CalcCommand.Function("store"),              KeycapVariant.Fn, "→",       null, 3, 5, 1, 1, KeyLayer.Base, description: "store into variable"),

        // === R4 — layer toggles + sci utilities ===
        new("second", new CalcCommand.Second(),                       KeycapVariant.Util, "2nd",   null, 4, 0, 1, 1, KeyLayer.Base, KeyGlyph.None, "keypad.second", description: "second function"),
        new("alpha",  new CalcCommand.Alpha(),                        KeycapVariant.Util, "ALPHA", null, 4, 1, 1, 1, KeyLayer.Base, KeyGlyph.None, "keypad.alpha", description: "alpha"),
        new("third",  new CalcCommand.Third(),                        KeycapVariant.Util, "3rd",   null, 4, 2, 1, 1, KeyLayer.Base, KeyGlyph.None, "keypad.third", description: "blue alternate function modifier"),
        new("sd",     new CalcCommand.ToggleExactDec(),               KeycapVariant.Util, "S⇔D",   null, 4, 3, 1, 1, KeyLayer.Base, KeyGlyph.None, "keypad.toggleSD", description: "exact decimal toggle"),
        new("bksp",   new CalcCommand.Backspace(),                    KeycapVariant.Util, "⌫",     null, 4, 4, 1, 1, KeyLayer.Base, description: "backspace"),
        new("ac",     new CalcCommand.AllClear(),                     KeycapVariant.Util, "AC",    null, 4, 5, 1, 1, KeyLayer.Base, KeyGlyph.None, "keypad.allClear", description: "all clear"),

        // === 2nd / 3rd overrides ===
        new("sin.2nd",new CalcCommand.Function("asin"),               KeycapVariant.Fn, "sin⁻¹", null, 1, 0, 1, 1, KeyLayer.Second, description: "arcsine"),
        new("cos.2nd",new CalcCommand.Function("acos"),               KeycapVariant.Fn, "cos⁻¹", null, 1, 1, 1, 1, KeyLayer.Second, description: "arccosine"),
        new("tan.2nd",new CalcCommand.Function("atan"),               KeycapVariant.Fn, "tan⁻¹", null, 1, 2, 1, 1,  KeyLayer.Second, description: "arctangent"),
        new("tan.3rd",new CalcCommand.Function("cot"),                KeycapVariant.Fn, "cot",    null, 1, 2, 1, 1,  KeyLayer.Third,  description: "cotangent"),
    ];

    /// <summary>
    /// Builds the numeric grid: four rows (0–3) of five columns (0–4), which is 20 base keys, then
    /// four navigation overrides, 24 records in total. Digits use KeycapVariant.Digit and carry a
    /// CalcCommand.Digit with their own value. The decimal point and the ± key also use the Digit
    /// style, while Ans and EXE get their own styles. The four arrows show the same pattern as the
    /// Sci overrides. For example, "d8" at 0, 1 sends Digit(8) on the base layer and carries
    /// LabelNav "▲". "d8.nav" reuses 0, 1 with KeyLayer.Third and sends Navigate(Up). Likewise d4
    /// at 1, 0 maps to Left, d6 at 1, 2 to Right, and d2 at 2, 1 to Down. The LabelNav text on each
    /// digit is the same glyph as its override's label. Moving a digit key without moving its
    /// ".nav" record leaves the arrow on the wrong cell. Both parenthesis keys send
    /// CalcCommand.Paren() with no argument, so only their ids, labels and columns tell them apart.
    /// Like Sci, every call returns a new list.
    /// </summary>
    public static IReadOnlyList<KeyDef> Num() =>
    [
        // === R0 — 7 8 9 ÷ × ===
        new("d7",  new CalcCommand.Digit(7),           KeycapVariant.Digit, "7", null, 0, 0, 1, 1),
        new("d8",  new CalcCommand.Digit(8),           KeycapVariant.Digit, "8", null, 0, 1, 1, 1, LabelNav: "▲"),
        new("d9",  new CalcCommand.Digit(9),           KeycapVariant.Digit, "9", null, 0, 2, 1, 1),
        new("div", new CalcCommand.Operator(OperatorKind.Divide),  KeycapVariant.Op,    "÷", null, 0, 3, 1, 1, description: "divide"),
        new("mul", new CalcCommand.Operator(OperatorKind.Multiply),KeycapVariant.Op,    "×", null, 0, 4, 1, 1, description: "multiply"),

        // === R1 — 4 5 6 − + ===
        new("d4",  new CalcCommand.Digit(4),           KeycapVariant.Digit, "4", null, 1, 0, 1, 1, LabelNav: "◀"),
        new("d5",  new CalcCommand.Digit(5),           KeycapVariant.Digit, "5", null, 1, 1, 1, 1),
        new("d6",  new CalcCommand.Digit(6),           KeycapVariant.Digit, "6", null, 1, 2, 1, 1, LabelNav: "▶"),
        new("sub", new CalcCommand.Operator(OperatorKind.Subtract), KeycapVariant.Op, "−", null, 1, 3, 1, 1, description: "minus"),
        new("add", new CalcCommand.Operator(OperatorKind.Add),      KeycapVariant.Op, "+", null, 1, 4, 1, 1, description: "plus"),

        // === R2 — 1 2 3 ( ) ===
        new("d1",    new CalcCommand.Digit(1),            KeycapVariant.Digit, "1", null, 2, 0, 1, 1),
        new("d2",    new CalcCommand.Digit(2),            KeycapVariant.Digit, "2", null, 2, 1, 1, 1, LabelNav: "▼"),
        new("d3",    new CalcCommand.Digit(3),            KeycapVariant.Digit, "3", null, 2, 2, 1, 1),
        new("lparen",new CalcCommand.Paren(),             KeycapVariant.Util,  "(", null, 2, 3, 1, 1, description: "open parenthesis"),
        new("rparen",new CalcCommand.Paren(),             KeycapVariant.Util,  ")", null, 2, 4, 1, 1, description: "close parenthesis"),

        // === R3 — 0 . ± Ans EXE ===
        new("d0",    new CalcCommand.Digit(0),            KeycapVariant.Digit, "0",    null, 3, 0, 1, 1),
        new("dot",   new CalcCommand.DecimalPoint(),      KeycapVariant.Digit, ".",    null, 3, 1, 1, 1, description: "decimal point"),
        new("neg",   new CalcCommand.Negate(),            KeycapVariant.Digit, "±",    null, 3, 2, 1, 1, description: "plus minus"),
        new("ans",   new CalcCommand.Ans(),               KeycapVariant.Ans,   "Ans",  null, 3, 3, 1, 1, KeyLayer.Base, KeyGlyph.None, "keypad.ans", description: "answer"),
        new("exe",   new CalcCommand.Equal(),             KeycapVariant.Eq,    "EXE",  null, 3, 4, 1, 1, KeyLayer.Base, KeyGlyph.None, "keypad.exe", description: "execute"),

        // === 3rd overrides — flèches de navigation ===
        new("d8.nav", new CalcCommand.Navigate(NavigateDirection.Up),    KeycapVariant.Fn, "▲", null, 0, 1, 1, 1, KeyLayer.Third, description: "cursor up"),
        new("d4.nav", new CalcCommand.Navigate(NavigateDirection.Left),  KeycapVariant.Fn, "◀", null, 1, 0, 1, 1, KeyLayer.Third, description: "cursor left"),
        new("d6.nav", new CalcCommand.Navigate(NavigateDirection.Right), KeycapVariant.Fn, "▶", null, 1, 2, 1, 1, KeyLayer.Third, description: "cursor right"),
        new("d2.nav", new CalcCommand.Navigate(NavigateDirection.Down),  KeycapVariant.Fn, "▼", null, 2, 1, 1, 1, KeyLayer.Third, description: "cursor down"),
    ];
}
