namespace Meldero.Engine.Leibniz.Equations;

/// <summary>One root from the numeric rung, with its residual, iterations and bracket.</summary>
public sealed record NumericRoot(decimal X, decimal Residual, int Iterations, decimal BracketLo, decimal BracketHi);

/// <summary>Roots in ascending order; ResidualSummary holds the Newton trace when one was asked for.</summary>
public sealed record NumericSolution(IReadOnlyList<NumericRoot> Roots, IReadOnlyList<NewtonIterationStep> ResidualSummary);
