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
    /// <summary>Enters a value recalled from the tape as the current entry.</summary>
    public sealed record RecallValue(decimal Value) : CalcCommand;
}
