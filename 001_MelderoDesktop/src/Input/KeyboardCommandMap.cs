using Avalonia.Input;

namespace Meldero.Desktop.Input;

/// <summary>Maps a physical key to the calculator command of the matching keypad key.</summary>
public static class KeyboardCommandMap
{
    /// <summary>Returns null for a key with no calculator meaning.</summary>
    public static CalcCommand? Map(Key key, KeyModifiers modifiers)
    {
        var shift = modifiers.HasFlag(KeyModifiers.Shift);
        return key switch
        {
            // Shift+8 is '*' and Shift+'=' is '+' on the usual layouts.
            Key.D8 when shift => new CalcCommand.Operator(OperatorKind.Multiply),
            Key.OemPlus when shift => new CalcCommand.Operator(OperatorKind.Add),
            >= Key.D0 and <= Key.D9 when !shift => new CalcCommand.Digit(key - Key.D0),
            >= Key.NumPad0 and <= Key.NumPad9 => new CalcCommand.Digit(key - Key.NumPad0),
            Key.Add => new CalcCommand.Operator(OperatorKind.Add),
            Key.Subtract or Key.OemMinus => new CalcCommand.Operator(OperatorKind.Subtract),
            Key.Multiply => new CalcCommand.Operator(OperatorKind.Multiply),
            Key.Divide or Key.OemQuestion => new CalcCommand.Operator(OperatorKind.Divide),
            Key.Decimal or Key.OemPeriod or Key.OemComma => new CalcCommand.DecimalPoint(),
            Key.Enter or Key.OemPlus => new CalcCommand.Equal(),
            Key.Back => new CalcCommand.Backspace(),
            Key.Escape or Key.Delete => new CalcCommand.AllClear(),
            _ => null,
        };
    }

    /// <summary>
    /// Sends a typed key to <paramref name="sink"/> where it maps to a command and marks it handled;
    /// a key typed into a text box stays there.
    /// </summary>
    public static void Route(KeyEventArgs e, ICalculatorInput? sink)
    {
        if (sink is null || e.Source is Avalonia.Controls.TextBox || Map(e.Key, e.KeyModifiers) is not { } command)
            return;
        sink.Execute(command);
        e.Handled = true;
    }
}
