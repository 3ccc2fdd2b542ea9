namespace Meldero.Engine.Leibniz.NumericalMethods;

/// <summary>
/// Represents the result of a linear program solve, including status, optimal value, and solution vector.
/// </summary>
internal readonly record struct LpResult(LpStatus Status, double OptimalValue, double[] Solution);
