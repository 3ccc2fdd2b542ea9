using System.Collections.Generic;
using Meldero.Desktop.Input;

namespace Meldero.Desktop.Controls.Keypad.Layouts;

/// <summary>
/// The PGM keypad: a strip of statement keys above the function band and the
/// number pad.
/// </summary>
public static class ProgrammingKeypad
{
    /// <summary>
    /// Six statement keys in a single row at columns 0 to 5, with Row left at its default
    /// throughout. Every key sends a named Function command except RCL, which sends the dedicated
    /// Recall command. LBL's GlyphLocalization is keypad.label, which differs from its id "lbl".
    /// </summary>
    public static IReadOnlyList<KeyDef> Strip()
    {
        // Each call builds a new array, so callers never share one instance.
        return new[]
        {
            new KeyDef("prompt", new CalcCommand.Function("prompt"), KeycapVariant.Fn, "PROMPT",
                GlyphLocalization: "keypad.prompt", AutomationName: "prompt statement"),
            new KeyDef("display", new CalcCommand.Function("display"), KeycapVariant.Fn, "DISPLAY", Col: 1,
                GlyphLocalization: "keypad.display", AutomationName: "display statement"),
            new KeyDef("print", new CalcCommand.Function("print"), KeycapVariant.Fn, "PRINT", Col: 2,
                GlyphLocalization: "keypad.print", AutomationName: "print statement"),
            new KeyDef("sto", new CalcCommand.Function("store"), KeycapVariant.Fn, "STO", Col: 3,
                GlyphLocalization: "keypad.sto", AutomationName: "store"),
            new KeyDef("rcl", new CalcCommand.Recall(), KeycapVariant.Fn, "RCL", Col: 4,
                GlyphLocalization: "keypad.rcl", AutomationName: "recall"),
            new KeyDef("lbl", new CalcCommand.Function("label"), KeycapVariant.Fn, "LBL", Col: 5,
                GlyphLocalization: "keypad.label", AutomationName: "label"),
        };
    }

    /// <summary>
    /// Same band as the SCI keypad.
    /// </summary>
    public static IReadOnlyList<KeyDef> Sci()
    {
        // Two rows of six, twelve keys, listed row by row in grid order. Only the fraction, root,
        // square and power keys set Glyph. The parentheses take the Digit variant even though
        // they sit in this function band.
        return new[]
        {
            new KeyDef("frac", new CalcCommand.Template(TemplateKind.Fraction), KeycapVariant.Fn,
                "a/b", Glyph: KeyGlyph.Fraction, AutomationName: "fraction template"),
            new KeyDef("rootn", new CalcCommand.Template(TemplateKind.Root), KeycapVariant.Fn,
                "√", Col: 1, Glyph: KeyGlyph.SquareRoot, AutomationName: "square root template"),
            new KeyDef("sqr", new CalcCommand.Square(), KeycapVariant.Fn,
                "x²", Col: 2, Glyph: KeyGlyph.Square, AutomationName: "square"),
            new KeyDef("pow", new CalcCommand.Template(TemplateKind.Power), KeycapVariant.Fn,
                "xⁿ", Col: 3, Glyph: KeyGlyph.Power, AutomationName: "power template"),
            new KeyDef("log", new CalcCommand.Function("log"), KeycapVariant.Fn,
                "log", Col: 4, AutomationName: "log base ten"),
            new KeyDef("ln", new CalcCommand.Function("ln"), KeycapVariant.Fn,
                "ln", Col: 5, AutomationName: "natural log"),
            new KeyDef("sin", new CalcCommand.Function("sin"), KeycapVariant.Fn,
                "sin", Row: 1, Col: 0, AutomationName: "sine"),
            new KeyDef("cos", new CalcCommand.Function("cos"), KeycapVariant.Fn,
                "cos", Row: 1, Col: 1, AutomationName: "cosine"),
            new KeyDef("tan", new CalcCommand.Function("tan"), KeycapVariant.Fn,
                "tan", Row: 1, Col: 2, AutomationName: "tangent"),
            new KeyDef("lparen", new CalcCommand.Paren(), KeycapVariant.Digit, "(", Row: 1, Col: 3,
                AutomationName: "open parenthesis"),
            new KeyDef("rparen", new CalcCommand.Paren(), KeycapVariant.Digit, ")", Row: 1, Col: 4,
                AutomationName: "close parenthesis"),
            new KeyDef("exp10", new CalcCommand.Function("exp10"), KeycapVariant.Fn,
                "×10ˣ", Row: 1, Col: 5, AutomationName: "times ten to the power"),
        };
    }

    /// <summary>
    /// Same band as the NUM keypad.
    /// </summary>
    public static IReadOnlyList<KeyDef> Num()
    {
        // Four rows of five, twenty keys, listed row by row in grid order. Keys in the first row
        // leave Row at its default. The parentheses fill row 2, columns 3 and 4, beside the 1–3
        // digits. The SCI band uses the same ids at row 1. The bottom row ends with Ans and EXE,
        // the only keys here using the Ans and Eq variants and carrying GlyphLocalization entries.
        return new[]
        {
            new KeyDef("d7", new CalcCommand.Digit(7), KeycapVariant.Digit, "7"),
            new KeyDef("d8", new CalcCommand.Digit(8), KeycapVariant.Digit, "8", Col: 1),
            new KeyDef("d9", new CalcCommand.Digit(9), KeycapVariant.Digit, "9", Col: 2),
            new KeyDef("div", new CalcCommand.Operator(OperatorKind.Divide), KeycapVariant.Op,
                "÷", Col: 3, AutomationName: "divide"),
            new KeyDef("mul", new CalcCommand.Operator(OperatorKind.Multiply), KeycapVariant.Op,
                "×", Col: 4, AutomationName: "multiply"),

            new KeyDef("d4", new CalcCommand.Digit(4), KeycapVariant.Digit, "4", Row: 1, Col: 0),
            new KeyDef("d5", new CalcCommand.Digit(5), KeycapVariant.Digit, "5", Row: 1, Col: 1),
            new KeyDef("d6", new CalcCommand.Digit(6), KeycapVariant.Digit, "6", Row: 1, Col: 2),
            new KeyDef("sub", new CalcCommand.Operator(OperatorKind.Subtract), KeycapVariant.Op,
                "−", Row: 1, Col: 3, AutomationName: "minus"),
            new KeyDef("add", new CalcCommand.Operator(OperatorKind.Add), KeycapVariant.Op,
                "+", Row: 1, Col: 4, AutomationName: "plus"),

            new KeyDef("d1", new CalcCommand.Digit(1), KeycapVariant.Digit, "1", Row: 2, Col: 0),
            new KeyDef("d2", new CalcCommand.Digit(2), KeycapVariant.Digit, "2", Row: 2, Col: 1),
            new KeyDef("d3", new CalcCommand.Digit(3), KeycapVariant.Digit, "3", Row: 2, Col: 2),
            new KeyDef("lparen", new CalcCommand.Paren(), KeycapVariant.Digit, "(", Row: 2, Col: 3,
                AutomationName: "open parenthesis"),
            new KeyDef("rparen", new CalcCommand.Paren(), KeycapVariant.Digit, ")", Row: 2, Col: 4,
                AutomationName: "close parenthesis"),

            new KeyDef("d0", new CalcCommand.Digit(0), KeycapVariant.Digit, "0", Row: 3, Col: 0),
            new KeyDef("dot", new CalcCommand.DecimalPoint(), KeycapVariant.Digit, ".", Row: 3, Col: 1,
                AutomationName: "decimal point"),
            new KeyDef("neg", new CalcCommand.Negate(), KeycapVariant.Digit, "±", Row: 3, Col: 2,
                AutomationName: "plus minus"),
            new KeyDef("ans", new CalcCommand.Ans(), KeycapVariant.Ans, "Ans", Row: 3, Col: 3,
                GlyphLocalization: "keypad.ans", AutomationName: "answer"),
            new KeyDef("exe", new CalcCommand.Equal(), KeycapVariant.Eq, "EXE", Row: 3, Col: 4,
                GlyphLocalization: "keypad.exe", AutomationName: "execute"),
        };
    }
}
