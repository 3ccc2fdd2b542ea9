using Meldero.Engine.Leibniz;
using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Tape.Computation;

/// <summary>
/// Evaluates one linear calculator line (<c>[-]N[OPN[-]M ...][=]</c> or <c>name(args)</c>) as an
/// input on the tape, so it goes through Church and the engine like any tape line.
/// </summary>
public sealed class CalcEvaluator
{
    private readonly ITapeService _tape;

    public CalcEvaluator(ITapeService tape)
    {
        _tape = tape ?? throw new ArgumentNullException(nameof(tape));
    }

    public CalcEvalResult Evaluate(string linearSource)
    {
        ArgumentNullException.ThrowIfNull(linearSource);
        // The trailing '=' only asks for the result; it is not part of the expression.
        var entry = _tape.AppendInput(linearSource.Trim().TrimEnd('='));
        return entry.Kind == EntryKind.Error || entry.Value is null
            ? new CalcEvalResult(null, entry.DisplayString ?? "Could not evaluate.")
            : new CalcEvalResult(entry.Value, null);
    }
}

/// <summary>The value of one evaluated line, or its error.</summary>
public sealed record CalcEvalResult(Value? Value, string? Error)
{
    public bool IsSuccess => Error is null;
}
