/*
 * Records holding the answer to a one-variable inequality: intervals whose null bounds mean
 * unbounded, plus its class, critical points, sign chart and whether it is approximate. The two
 * factories build the degenerate answers, with no critical points or sign chart.
 */
using Meldero.Engine.Leibniz.Equations;

namespace Meldero.Engine.Leibniz.Inequalities;

/// <summary>One interval of the solution set.  Half-open or closed/open bounds.
/// Unbounded sides use null.</summary>
public sealed record SolutionInterval(
    SolvedNumber? Lo,
    SolvedNumber? Hi,
    bool LoOpen,
    bool HiOpen);

/// <summary>Aggregate solution to a one-variable inequality.</summary>
public sealed record InequalitySolution(
    InequalityClass Classification,
    InequalityOperator Operator,
    IReadOnlyList<SolutionInterval> Intervals,
    IReadOnlyList<CriticalPoint> CriticalPoints,
    IReadOnlyList<SignChartInterval> SignChart,
    bool IsApproximate)
{
    /// <summary>
    /// Gives no intervals at all, but keeps the operator so callers still see which relation was
    /// solved.
    /// </summary>
    public static InequalitySolution Empty(InequalityOperator op, bool approximate = false)
        => new(InequalityClass.Empty,
               op,
               Array.Empty<SolutionInterval>(),
               Array.Empty<CriticalPoint>(),
               Array.Empty<SignChartInterval>(),
               approximate);

    /// <summary>
    /// One interval with both bounds null and both sides open covers the whole real line.
    /// </summary>
    public static InequalitySolution AllReals(InequalityOperator op, bool approximate = false)
        => new(InequalityClass.AllReals,
               op,
               [new SolutionInterval(null, null, true, true)],
               Array.Empty<CriticalPoint>(),
               Array.Empty<SignChartInterval>(),
               approximate);
}
