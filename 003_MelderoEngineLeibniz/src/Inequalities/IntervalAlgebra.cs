using System;
using System.Collections.Generic;
using System.Linq;
using Meldero.Engine.Leibniz.Equations;

namespace Meldero.Engine.Leibniz.Inequalities;

// Interval-algebra evaluator over exact solved-number endpoints.
//
// INTERSECT and UNION of two inequality solution sets. The boundaries are the union
// of both sets' endpoint values, sorted and with equal values merged. We refine along
// that sorted union. On each open gap between two boundaries, membership is constant,
// because a gap interior is not an endpoint of either operand. At each boundary value,
// membership is decided by the open/closed flags of each operand. The assembled runs
// are turned into the result by Finalise.
//
// This is a small, specialised merge. The operands are 1-D and union-driven, so a
// full sign-chart algebra is not needed.
internal static class IntervalAlgebra
{
    // INTERSECT — both operands must hold.
    public static InequalitySolution Intersect(InequalitySolution left, InequalitySolution right) =>
        Combine(left, right, both: true);

    // UNION — either operand may hold.
    public static InequalitySolution Union(InequalitySolution left, InequalitySolution right) =>
        Combine(left, right, both: false);

    private static InequalitySolution Combine(InequalitySolution left,
                                              InequalitySolution right,
                                              bool both)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        // Equal endpoint values from either operand become one boundary, so no piece is ever empty
        // or repeated.
        List<SolvedNumber> boundaries = CollectBoundaries(left, right);
        // The result is approximate if either operand is.
        bool approximate = left.IsApproximate || right.IsApproximate;

        // Neither operand has a boundary, so membership is constant over all of ℝ.
        // Sample at 0.
        if (boundaries.Count == 0)
        {
            // With no endpoints, every operand interval is unbounded on both sides or absent, so
            // any sample gives the same answer. The result carries the left operand's operator.
            return Member(left, right, both, decimal.Zero)
                ? InequalitySolution.AllReals(left.Operator, approximate)
                : InequalitySolution.Empty(left.Operator, approximate);
        }

        // Example: intersecting x > 1 with x ≤ 4 gives boundaries 1 and 4. The pieces are (−∞,1)
        // sampled at 0, {1}, (1,4) sampled at 2.5, {4}, and (4,∞) sampled at 5. Only (1,4) and {4}
        // are members, so the result is (1,4].
        List<Piece> pieces = BuildPieces(boundaries);

        var result = new List<SolutionInterval>();
        // runLo and runLoOpen are only read after a run has opened, so their starting values never
        // reach the result.
        bool runOpen = false;
        SolvedNumber? runLo = null;
        bool runLoOpen = true;

        for (int i = 0; i < pieces.Count; i++)
        {
            Piece piece = pieces[i];
            bool inSolution = Member(left, right, both, piece.Sample);

            // Runs are maximal, so two result intervals are always separated by at least one
            // excluded piece.
            if (inSolution && !runOpen)
            {
                runOpen = true;
                // A point piece starts a run that is closed at its value.
                // An interval piece starts a run that is open at its lower boundary.
                if (piece.IsPoint)
                {
                    runLo = piece.Value;
                    runLoOpen = false;
                }
                else
                {
                    // For the leading gap LowerValue is null, so the run is unbounded below.
                    runLo = piece.LowerValue;
                    runLoOpen = true;
                }
            }
            else if (!inSolution && runOpen)
            {
                // A run opened at an earlier piece, so i is at least 1 and pieces[i - 1] is its
                // last member.
                CloseRun(result, pieces, i, runLo, runLoOpen);
                runOpen = false;
            }
        }

        // The final piece is always the trailing (t_n, +∞) gap, so a run still open here includes
        // it.
        if (runOpen)
        {
            // The run reaches the final +∞ gap piece, so it is unbounded above.
            result.Add(new SolutionInterval(runLo, null, runLoOpen, HiOpen: true));
        }

        return Finalise(result, left.Operator, approximate);
    }

    // Closes the current run at its last member piece, pieces[endExclusive - 1].
    // A point piece closes the run at its value. A gap piece closes it, open, at the
    // gap's upper boundary.
    private static void CloseRun(List<SolutionInterval> result,
                                 List<Piece> pieces,
                                 int endExclusive,
                                 SolvedNumber? runLo,
                                 bool runLoOpen)
    {
        Piece last = pieces[endExclusive - 1];
        SolvedNumber? hi;
        bool hiOpen;
        if (last.IsPoint)
        {
            hi = last.Value;
            hiOpen = false;
        }
        else
        {
            hi = last.UpperValue;
            hiOpen = true;
        }

        result.Add(new SolutionInterval(runLo, hi, runLoOpen, hiOpen));
    }

    private static bool Member(InequalitySolution left, InequalitySolution right,
                               bool both, decimal sample)
    {
        bool l = Contains(left, sample);
        bool r = Contains(right, sample);
        return both ? (l && r) : (l || r);
    }

    // Membership of a decimal sample in a solution, honouring each interval's open/closed ends.
    internal static bool Contains(InequalitySolution solution, decimal x)
    {
        foreach (SolutionInterval iv in solution.Intervals)
        {
            if (iv.Lo is not null)
            {
                // Endpoints are compared by their decimal value only; exactness plays no part in
                // membership.
                int cmp = x.CompareTo(iv.Lo.Decimal);
                if (cmp < 0 || (cmp == 0 && iv.LoOpen))
                {
                    continue;
                }
            }

            if (iv.Hi is not null)
            {
                int cmp = x.CompareTo(iv.Hi.Decimal);
                if (cmp > 0 || (cmp == 0 && iv.HiOpen))
                {
                    continue;
                }
            }

            // The sample lies within both ends of this interval, or the missing ends are
            // unbounded.
            return true;
        }

        return false;
    }

    // Every endpoint value of either operand, ascending, with equal values merged.
    private static List<SolvedNumber> CollectBoundaries(InequalitySolution left, InequalitySolution right)
    {
        var byLocation = new SortedDictionary<decimal, SolvedNumber>();

        void Add(SolutionInterval iv)
        {
            if (iv.Lo is not null) Merge(byLocation, iv.Lo);
            if (iv.Hi is not null) Merge(byLocation, iv.Hi);
        }

        foreach (SolutionInterval iv in left.Intervals) Add(iv);
        foreach (SolutionInterval iv in right.Intervals) Add(iv);

        return byLocation.Values.ToList();
    }

    // Two boundaries at the same location merge into one. An exact value replaces an
    // approximate one; otherwise the first value seen is kept.
    private static void Merge(SortedDictionary<decimal, SolvedNumber> map, SolvedNumber value)
    {
        if (map.TryGetValue(value.Decimal, out SolvedNumber? prior))
        {
            if (!prior.HasExact && value.HasExact)
            {
                // An exact value takes precedence, so the result keeps exact endpoints wherever
                // either operand had one.
                map[value.Decimal] = value;
            }

            return;
        }

        map[value.Decimal] = value;
    }

    // Interleaves the open gaps and the boundary points of the ascending boundary list
    // into one covering sequence: gap, point, gap, point, …, point, gap.
    // For n boundaries this gives n+1 gaps and n points. Each gap is sampled inside
    // itself, and each point is sampled at its own value.
    private static List<Piece> BuildPieces(List<SolvedNumber> boundaries)
    {
        int n = boundaries.Count;
        var pieces = new List<Piece>(2 * n + 1);

        // Leading open gap (−∞, t₁), sampled one unit below t₁.
        pieces.Add(Piece.Interval(null, boundaries[0], boundaries[0].Decimal - decimal.One));

        for (int i = 0; i < n; i++)
        {
            pieces.Add(Piece.Point(boundaries[i]));

            if (i < n - 1)
            {
                // This is the midpoint of the gap. For example, boundaries 1 and 4 give 1 + 3/2 =
                // 2.5.
                decimal gapSample = boundaries[i].Decimal
                                  + (boundaries[i + 1].Decimal - boundaries[i].Decimal)
                                    / new decimal(2);
                pieces.Add(Piece.Interval(boundaries[i], boundaries[i + 1], gapSample));
            }
        }

        // Trailing open gap (t_n, +∞), sampled one unit above t_n.
        pieces.Add(Piece.Interval(boundaries[n - 1], null, boundaries[n - 1].Decimal + decimal.One));

        return pieces;
    }

    // No intervals gives the empty solution, and a single unbounded interval gives all
    // reals. Anything else is a bounded solution with no critical points and no sign chart.
    private static InequalitySolution Finalise(List<SolutionInterval> intervals,
                                               InequalityOperator op, bool approximate)
    {
        if (intervals.Count == 0)
        {
            return InequalitySolution.Empty(op, approximate);
        }

        // A single interval with both ends null only arises from a run that spans every piece.
        if (intervals.Count == 1 && intervals[0].Lo is null && intervals[0].Hi is null)
        {
            return InequalitySolution.AllReals(op, approximate);
        }

        return new InequalitySolution(
            InequalityClass.Bounded,
            op,
            intervals,
            Array.Empty<CriticalPoint>(),
            Array.Empty<SignChartInterval>(),
            approximate);
    }

    /// <summary>
    /// A point piece carries Value. A gap piece carries LowerValue and UpperValue, and either of
    /// these is null at an infinite end.
    /// </summary>
    private readonly record struct Piece(bool IsPoint,
                                         SolvedNumber? LowerValue,
                                         SolvedNumber? UpperValue,
                                         SolvedNumber? Value,
                                         decimal Sample)
    {
        public static Piece Interval(SolvedNumber? lower, SolvedNumber? upper, decimal sample) =>
            new(false, lower, upper, null, sample);

        public static Piece Point(SolvedNumber value) =>
            new(true, null, null, value, value.Decimal);
    }
}
