using Meldero.Desktop.Input;

namespace Meldero.Desktop.Controls.Keypad.Layouts;

/// <summary>
/// The simple keypad as <see cref="KeyDef"/> data, five rows of four:
/// AC ⌫ ± ÷ / 7 8 9 × / 4 5 6 − / 1 2 3 + / Ans 0 . =
/// </summary>
public static class SimpleKeypad
{
    /// <summary>Builds a new list on every call.</summary>
    public static IReadOnlyList<KeyDef> Build() =>
    [
        new("ac", new CalcCommand.AllClear(), KeycapVariant.Util, "AC", null, 0, 0, AutomationName: "all clear"),
        new("bksp", new CalcCommand.Backspace(), KeycapVariant.Util, "⌫", null, 0, 1, AutomationName: "backspace"),
        new("neg", new CalcCommand.Negate(), KeycapVariant.Util, "±", null, 0, 2, AutomationName: "plus minus"),
        new("div", new CalcCommand.Operator(OperatorKind.Divide), KeycapVariant.Op, "÷", null, 0, 3, AutomationName: "divide"),
        new("d7", new CalcCommand.Digit(7), KeycapVariant.Digit, "7", null, 1, 0),
        new("d8", new CalcCommand.Digit(8), KeycapVariant.Digit, "8", null, 1, 1),
        new("d9", new CalcCommand.Digit(9), KeycapVariant.Digit, "9", null, 1, 2),
        new("mul", new CalcCommand.Operator(OperatorKind.Multiply), KeycapVariant.Op, "×", null, 1, 3, AutomationName: "multiply"),
        new("d4", new CalcCommand.Digit(4), KeycapVariant.Digit, "4", null, 2, 0),
        new("d5", new CalcCommand.Digit(5), KeycapVariant.Digit, "5", null, 2, 1),
        new("d6", new CalcCommand.Digit(6), KeycapVariant.Digit, "6", null, 2, 2),
        new("sub", new CalcCommand.Operator(OperatorKind.Subtract), KeycapVariant.Op, "−", null, 2, 3, AutomationName: "minus"),
        new("d1", new CalcCommand.Digit(1), KeycapVariant.Digit, "1", null, 3, 0),
        new("d2", new CalcCommand.Digit(2), KeycapVariant.Digit, "2", null, 3, 1),
        new("d3", new CalcCommand.Digit(3), KeycapVariant.Digit, "3", null, 3, 2),
        new("add", new CalcCommand.Operator(OperatorKind.Add), KeycapVariant.Op, "+", null, 3, 3, AutomationName: "plus"),
        new("ans", new CalcCommand.Ans(), KeycapVariant.Ans, "Ans", null, 4, 0, AutomationName: "answer"),
        new("d0", new CalcCommand.Digit(0), KeycapVariant.Digit, "0", null, 4, 1),
        new("dot", new CalcCommand.DecimalPoint(), KeycapVariant.Digit, ".", null, 4, 2, AutomationName: "decimal point"),
        new("eq", new CalcCommand.Equal(), KeycapVariant.Eq, "=", null, 4, 3, AutomationName: "equals"),
    ];
}
