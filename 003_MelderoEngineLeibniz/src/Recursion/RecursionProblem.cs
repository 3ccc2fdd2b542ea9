namespace Meldero.Engine.Leibniz.Recursion;

using Meldero.Engine.Leibniz.Ir;

/// <summary>Defines a named sequence by its order, body expression, variables and initial terms.</summary>
public sealed record SequenceSpec(
    string Name,
    int Order,
    IrExpression Body,
    IReadOnlyList<string> Variables,
    IReadOnlyList<decimal> InitialTerms);

/// <summary>Controls recursive sequence solving.</summary>
public sealed record RecursionOptions(
    bool CumulativeSum = false,
    decimal Tolerance = 1e-12m,
    int MaxTerms = 4096)
{
    /// <summary>
    /// One shared instance holding every parameter default: no running sum, tolerance 1e-12 and
    /// 4096 terms at most; a with expression copies rather than changes it.
    /// </summary>
    public static RecursionOptions Default { get; } = new();
}

/// <summary>A set of sequences to evaluate from a start index over a number of terms.</summary>
public sealed record RecursionProblem(
    IReadOnlyList<SequenceSpec> Sequences,
    int StartIndex,
    int TermCount,
    RecursionOptions? Options = null);
