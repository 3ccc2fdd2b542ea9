namespace Meldero.Desktop.Input;

/// <summary>One key's command, as the keypads and the keyboard map send it to <see cref="ICalculatorInput"/>.</summary>
public abstract record CalcCommand
{
    public sealed record Digit(int Value) : CalcCommand;
    public sealed record Operator(OperatorKind Kind) : CalcCommand;
    public sealed record Equal : CalcCommand;
    public sealed record DecimalPoint : CalcCommand;
    public sealed record Negate : CalcCommand;
    public sealed record AllClear : CalcCommand;
    public sealed record Backspace : CalcCommand;
    public sealed record Ans : CalcCommand;
    public sealed record Template(TemplateKind Kind) : CalcCommand;
    public sealed record Square : CalcCommand;
    /// <summary>A named function, or a constant (pi, e) keyed by its name.</summary>
    public sealed record Function(string Name) : CalcCommand;
    /// <summary>The keypads send no side; the keypad control sets it from the key's label.</summary>
    public sealed record Paren(ParenSide Side = ParenSide.None) : CalcCommand;
    public sealed record Shift : CalcCommand;
    public sealed record Alpha : CalcCommand;
    public sealed record Third : CalcCommand;
    public sealed record ToggleSD : CalcCommand;
    public sealed record Navigate(NavigateDirection Direction) : CalcCommand;
}
