using System.Linq;
using Meldero.Engine.Leibniz.Equations;

namespace Meldero.Engine.Leibniz.Inequalities;

/// <summary>
/// The interval walk that turns critical points into a solution set.
///
/// The boundaries are located on <c>decimal</c>: critical values and interval
/// bounds keep their exact type, and only the comparisons that locate them
/// happen in <c>decimal</c>.
/// </summary>
internal static class SignChart
{
    /// <summary>
    /// Walks the real number line.
    ///
    /// <paramref name="critical"/> is the sorted, de-duplicated list of
    /// critical points; the probes between consecutive points are evaluated
    /// with <paramref name="signOf"/>, and the signs are folded into maximal
    /// runs. A bound is <c>null</c> when the interval is unbounded on that side.
    /// </summary>
    public static InequalitySolution Solve(
        System.Collections.Generic.IReadOnlyList<CriticalPoint> critical,
        System.Func<decimal, int> signOf,
        InequalityOperator op,
        bool withSteps,
        bool approximate)
    {
        System.ArgumentNullException.ThrowIfNull(critical);
        System.ArgumentNullException.ThrowIfNull(signOf);

        var strict = op is InequalityOperator.Lt or InequalityOperator.Gt;
        var wantPositive = op is InequalityOperator.Gt or InequalityOperator.Ge;

        // No critical points: the expression has one sign on the whole line,
        // so the inequality is either identically true or identically false.
        if (critical.Count == 0)
        {
            // Any probe will do here, since with no critical points the sign cannot change; zero
            // is simply a value every input accepts.
            var sign = signOf(0m);
            // A zero sign satisfies neither branch, so an expression that is identically zero
            // comes out empty even for ≥ and ≤.
            var holds = wantPositive ? sign > 0 : sign < 0;
            return holds
                ? InequalitySolution.AllReals(op, approximate)
                : InequalitySolution.Empty(op, approximate);
        }

        var probes = BuildProbes(critical);
        var signs = new int[probes.Length];
        for (var i = 0; i < probes.Length; i++)
        {
            signs[i] = signOf(probes[i]);
        }

        var satisfies = new bool[signs.Length];
        for (var i = 0; i < signs.Length; i++)
        {
            satisfies[i] = wantPositive ? signs[i] > 0 : signs[i] < 0;
        }

        var intervals = AssembleIntervals(critical, satisfies, strict);

        // AllReals only when a single run is unbounded on both sides; any other non-empty set is
        // Bounded, including half-lines.
        var (kind, resultIntervals) = Classify(intervals);

        var steps = withSteps ? BuildCriticalSteps(critical) : System.Array.Empty<CriticalPoint>();
        var chart = withSteps ? BuildChartSteps(critical, probes, signs, satisfies) : System.Array.Empty<SignChartInterval>();

        return new InequalitySolution(kind, op, resultIntervals, steps, chart, approximate);
    }

    // --- probes -------------------------------------------------------------

    /// <summary>
    /// One probe in each maximal gap between critical points: a point a unit
    /// to the left of the first, midpoints in the interior, a unit to the
    /// right of the last.
    /// </summary>
    private static decimal[] BuildProbes(System.Collections.Generic.IReadOnlyList<CriticalPoint> critical)
    {
        var n = critical.Count;
        var probes = new decimal[n + 1];
        // The outer probes sit one unit beyond the extreme points, e.g. points 2 and 5 give probes
        // 1, 3.5 and 6.
        probes[0] = critical[0].Probe - decimal.One;
        for (var i = 1; i < n; i++)
        {
            probes[i] = Midpoint(critical[i - 1].Probe, critical[i].Probe);
        }
        probes[n] = critical[n - 1].Probe + decimal.One;
        return probes;
    }

    /// <summary>The midpoint of a gap; a degenerate gap is nudged apart.</summary>
    private static decimal Midpoint(decimal lo, decimal hi)
    {
        if (hi <= lo)
        {
            // Equal or out-of-order probes make an empty gap, so a value half a unit right of lo
            // stands in; the input is expected to be sorted and de-duplicated.
            return lo + 0.5m;
        }
        // Written as lo plus half the width rather than (lo + hi) / 2, so the sum of two large
        // decimals cannot overflow.
        return lo + (hi - lo) / 2m;
    }

    // --- interval assembly --------------------------------------------------

    /// <summary>
    /// Folds the sign samples into maximal runs that satisfy the operator and
    /// attaches each run's boundaries from the critical points.
    ///
    /// A run ends at its critical points, and opens or closes there on
    /// whether the point satisfies the inequality: for a non-strict operator a
    /// zero is a boundary of the solution, for a strict operator it is not. A
    /// run never continues through a discontinuity.
    /// </summary>
    private static System.Collections.Generic.List<SolutionInterval> AssembleIntervals(
        System.Collections.Generic.IReadOnlyList<CriticalPoint> critical,
        bool[] satisfies,
        bool strict)
    {
        // ≥ / ≤ keep their zeros; > / < drop them. Only zeros are reconsidered:
        // an isolated discontinuity never satisfies anything.
        bool IncludesPoint(int n) => critical[n].Kind == CriticalPointKind.Root && !strict;

        var n = critical.Count;
        var intervals = new System.Collections.Generic.List<SolutionInterval>();
        var k = 0;

        // A run spans consecutive gaps. Gap 0 is left of critical[0], gap i
        // lies between critical[i - 1] and critical[i]; gap n is right of the
        // last point.
        while (k <= n)
        {
            if (!satisfies[k])
            {
                k++;
                continue;
            }

            var first = k;
            var last = k;
            // A run continues only when the next gap also satisfies and the point between them is
            // a kept zero; a discontinuity or a strict operator ends it, so ≥ on x² yields one
            // interval through 0 but > yields two.
            while (last < n && satisfies[last + 1] && IncludesPoint(last))
            {
                last++; // the run continues only through a point where it holds
            }

            SolvedNumber? lo = first == 0 ? null : critical[first - 1].Value;
            // An unbounded side is reported as closed, so loClosed and hiClosed are only
            // meaningful when the bound is non-null.
            var loClosed = first == 0 || !IncludesPoint(first - 1);

            SolvedNumber? hi = last == n ? null : critical[last].Value;
            var hiClosed = last == n || !IncludesPoint(last);

            intervals.Add(new SolutionInterval(lo, hi, loClosed, hiClosed));
            k = last + 1;
        }

        // An isolated zero with no run around it: non-strict operators keep it
        // as a single-point interval. It perturbs no sample, so it appears as
        // a run of its own.
        if (!strict)
        {
            for (var i = 0; i < n; i++)
            {
                if (critical[i].Kind != CriticalPointKind.Root) continue;
                // The zero is added only when both neighbouring gaps fail; if either satisfies,
                // the loop above already ended a run there as a closed bound.
                var inNeither = !satisfies[i] && !satisfies[i + 1];
                if (!inNeither) continue;

                var v = critical[i].Value;
                // This single-point interval is passed as (false, false), unlike the closed bounds
                // above, which are marked by IncludesPoint returning false.
                intervals.Add(new SolutionInterval(v, v, false, false));
            }
        }

        // Single-point intervals are appended after the runs, so sorting restores left-to-right
        // order; a null lower bound sorts first as decimal.MinValue.
        intervals.Sort(static (a, b) => CompareByLowerBound(a, b));
        return intervals;
    }

    private static int CompareByLowerBound(SolutionInterval a, SolutionInterval b)
    {
        var la = a.Lo is null ? decimal.MinValue : a.Lo.Decimal;
        var lb = b.Lo is null ? decimal.MinValue : b.Lo.Decimal;
        return la.CompareTo(lb);
    }

    private static (InequalityClass kind, System.Collections.Generic.IReadOnlyList<SolutionInterval> intervals) Classify(
        System.Collections.Generic.List<SolutionInterval> intervals) =>
        intervals.Count == 0 ? (InequalityClass.Empty, System.Array.Empty<SolutionInterval>()) :
        intervals.Count == 1 && intervals[0].Lo is null && intervals[0].Hi is null ? (InequalityClass.AllReals, intervals) :
        (InequalityClass.Bounded, intervals);

    // --- steps --------------------------------------------------------------

    private static System.Collections.Generic.IReadOnlyList<CriticalPoint> BuildCriticalSteps(
        System.Collections.Generic.IReadOnlyList<CriticalPoint> critical) =>
        critical.ToArray();

    private static System.Collections.Generic.IReadOnlyList<SignChartInterval> BuildChartSteps(
        System.Collections.Generic.IReadOnlyList<CriticalPoint> critical,
        decimal[] probes,
        int[] signs,
        bool[] satisfies)
    {
        var n = critical.Count;
        var chart = new SignChartInterval[n + 1];

        for (var k = 0; k <= n; k++)
        {
            // Chart bounds use each point's decimal probe for display, not its exact value.
            decimal? lo = k == 0 ? null : critical[k - 1].Probe;
            decimal? hi = k == n ? null : critical[k].Probe;
            chart[k] = new SignChartInterval(lo, hi, probes[k], signs[k], satisfies[k]);
        }

        return chart;
    }
}
