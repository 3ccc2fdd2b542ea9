using Meldero.Engine.Leibniz;

namespace Meldero.Engine.Spreadsheet.Model;

/// <summary>A cell's last computed outcome: blank, a value, or an error.</summary>
public sealed class CellComputedState
{
    private CellComputedState(bool hasValue, Value value, CellError? error)
    {
        HasValue = hasValue;
        Value = value;
        Error = error;
    }

    public static CellComputedState Blank { get; } = new(false, Value.Missing(), null);

    public static CellComputedState FromValue(Value value) => new(true, value, null);

    public static CellComputedState FromError(CellError error) => new(false, Value.Missing(), error);

    /// <summary>The computed value; Missing when blank or in error.</summary>
    public Value Value { get; }

    public CellError? Error { get; }

    public bool HasValue { get; }

    public bool IsError => Error is not null;
}
