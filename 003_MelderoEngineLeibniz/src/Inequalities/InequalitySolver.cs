/*
 * Decides where a real inequality holds by reducing each form to polynomials given highest degree
 * first. It finds their real roots through PolynomialAnalysis and hands those roots, as critical
 * points, together with a sign function to SignChart, which builds the solution set. Rational
 * input merges numerator and denominator roots into one sorted list in which denominator roots
 * become poles, and the sign used is the product of both signs. Absolute-value input is split into
 * two polynomial solves on f − k and f + k, whose results are intersected or united. Each Async
 * variant runs the same synchronous core through an IEngineDispatcher, and non-polynomial
 * functions go to NumericSignSweep.
 */
namespace Meldero.Engine.Leibniz.Inequalities;

using Meldero.Engine.Connectors;

/// <summary>Solves linear, quadratic, polynomial, rational and absolute-value inequalities
/// by sign-chart analysis over the real roots, plus a numeric sign sweep over a range.</summary>
public static class InequalitySolver
{
    /// <summary>
    /// Surface names tag domain failures with the entry point that produced them; the
    /// absolute-value path passes AbsoluteSurface into its polynomial sub-solves, so their failures
    /// carry that tag instead of the polynomial one.
    /// </summary>
    internal const string LinearSurface = "inequality_linear";
    internal const string QuadraticSurface = "inequality_quadratic";
    internal const string PolynomialSurface = "inequality_polynomial";
    internal const string RationalSurface = "inequality_rational";
    internal const string AbsoluteSurface = "inequality_absolute";
    internal const string NumericSurface = "inequality_numeric";

    /// <summary>
    /// [a, b] is read highest degree first, the order WithConstantOffset also relies on, so the
    /// inequality solved is a·x + b op 0.
    /// </summary>
    public static EngineResult<InequalitySolution> SolveLinear(
        decimal a, decimal b, InequalityOperator op,
        bool withSteps = false, CancellationToken ct = default)
        => SolvePolynomialCore(LinearSurface, [a, b], op, withSteps, ct);

    public static Task<EngineResult<InequalitySolution>> SolveLinearAsync(
        decimal a, decimal b, InequalityOperator op, bool withSteps,
        IEngineDispatcher dispatcher, CancellationToken ct)
    {
        // The dispatcher is checked before anything is scheduled, so a null one throws
        // synchronously rather than faulting the task; the core then runs under the token the
        // dispatcher passes to the lambda, not directly under ct.
        ArgumentNullException.ThrowIfNull(dispatcher);
        return dispatcher.DispatchAsync(token => SolvePolynomialCore(LinearSurface, [a, b], op, withSteps, token), ct);
    }

    /// <summary>
    /// [a, b, c] is read as a·x² + b·x + c op 0.
    /// </summary>
    public static EngineResult<InequalitySolution> SolveQuadratic(
        decimal a, decimal b, decimal c, InequalityOperator op,
        bool withSteps = false, CancellationToken ct = default)
        => SolvePolynomialCore(QuadraticSurface, [a, b, c], op, withSteps, ct);

    public static Task<EngineResult<InequalitySolution>> SolveQuadraticAsync(
        decimal a, decimal b, decimal c, InequalityOperator op, bool withSteps,
        IEngineDispatcher dispatcher, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        return dispatcher.DispatchAsync(token => SolvePolynomialCore(QuadraticSurface, [a, b, c], op, withSteps, token), ct);
    }

    /// <summary>
    /// A null list throws ArgumentNullException from the core, while an empty list comes back as a
    /// failed result rather than an exception.
    /// </summary>
    public static EngineResult<InequalitySolution> SolvePolynomial(
        IReadOnlyList<decimal> coefficients, InequalityOperator op,
        bool withSteps = false, CancellationToken ct = default)
        => SolvePolynomialCore(PolynomialSurface, coefficients, op, withSteps, ct);

    public static Task<EngineResult<InequalitySolution>> SolvePolynomialAsync(
        IReadOnlyList<decimal> coefficients, InequalityOperator op, bool withSteps,
        IEngineDispatcher dispatcher, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        return dispatcher.DispatchAsync(token => SolvePolynomialCore(PolynomialSurface, coefficients, op, withSteps, token), ct);
    }

    /// <summary>Solves p(x)/q(x) op 0. A root of q is a pole and never part of the solution;
    /// a root shared by p and q is kept as a single pole.</summary>
    public static EngineResult<InequalitySolution> SolveRational(
        IReadOnlyList<decimal> numerator, IReadOnlyList<decimal> denominator, InequalityOperator op,
        bool withSteps = false, CancellationToken ct = default)
        => SolveRationalCore(numerator, denominator, op, withSteps, ct);

    public static Task<EngineResult<InequalitySolution>> SolveRationalAsync(
        IReadOnlyList<decimal> numerator, IReadOnlyList<decimal> denominator, InequalityOperator op,
        bool withSteps, IEngineDispatcher dispatcher, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        return dispatcher.DispatchAsync(token => SolveRationalCore(numerator, denominator, op, withSteps, token), ct);
    }

    public static EngineResult<InequalitySolution> SolveAbsolute(
        IReadOnlyList<decimal> f, decimal k, InequalityOperator op,
        bool withSteps = false, CancellationToken ct = default)
        => SolveAbsoluteCore(f, k, op, withSteps, ct);

    public static Task<EngineResult<InequalitySolution>> SolveAbsoluteAsync(
        IReadOnlyList<decimal> f, decimal k, InequalityOperator op, bool withSteps,
        IEngineDispatcher dispatcher, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        return dispatcher.DispatchAsync(token => SolveAbsoluteCore(f, k, op, withSteps, token), ct);
    }

    /// <summary>
    /// Intersect and Union combine solution sets already produced, for example to solve a system of
    /// inequalities; both only forward to IntervalAlgebra.
    /// </summary>
    public static InequalitySolution Intersect(InequalitySolution left, InequalitySolution right)
        => IntervalAlgebra.Intersect(left, right);

    public static InequalitySolution Union(InequalitySolution left, InequalitySolution right)
        => IntervalAlgebra.Union(left, right);

    /// <summary>Numeric sign-change sweep for a non-polynomial f(x) op 0 over [lo, hi].</summary>
    public static EngineResult<InequalitySolution> SolveNumericInRange(
        Func<double, double> f, decimal lo, decimal hi, InequalityOperator op,
        int samples = 400, bool withSteps = false, CancellationToken ct = default)
        => NumericSignSweep.Solve(f, lo, hi, op, samples, withSteps, ct);

    /// <summary>
    /// Unlike SolveNumericInRange, samples has no default here, so callers must pass the count
    /// explicitly.
    /// </summary>
    public static Task<EngineResult<InequalitySolution>> SolveNumericInRangeAsync(
        Func<double, double> f, decimal lo, decimal hi, InequalityOperator op,
        int samples, bool withSteps, IEngineDispatcher dispatcher, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        return dispatcher.DispatchAsync(token => NumericSignSweep.Solve(f, lo, hi, op, samples, withSteps, token), ct);
    }

    // --- core implementations (synchronous; the Async variants dispatch these) ---

    private static EngineResult<InequalitySolution> SolvePolynomialCore(
        string surface, IReadOnlyList<decimal> coefficients, InequalityOperator op, bool withSteps, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(coefficients);
        if (coefficients.Count == 0)
        {
            return EngineResult<InequalitySolution>.Fail(InequalityErrors.Domain(surface, "no coefficients supplied"));
        }

        // Cancellation is checked before root finding starts, and ct is also handed to
        // PolynomialAnalysis.Create so the analysis itself can observe it.
        ct.ThrowIfCancellationRequested();
        var analysis = PolynomialAnalysis.Create(coefficients, ct);
        // A null analysis is reported as an identically zero expression, for which no sign chart
        // can be built, so a domain failure is returned instead of a solution.
        if (analysis is null)
        {
            return EngineResult<InequalitySolution>.Fail(
                InequalityErrors.Domain(surface, "the expression is identically zero"));
        }

        var criticalPoints = ToRootCriticalPoints(analysis.RealRoots);
        // SignChart evaluates the sign only at probe points through analysis.SignAt, and
        // IsApproximate is forwarded so the solution records whether the analysis was approximate.
        var solution = SignChart.Solve(
            criticalPoints, probe => analysis.SignAt(probe), op, withSteps, analysis.IsApproximate);
        return EngineResult<InequalitySolution>.Ok(solution);
    }

    private static IReadOnlyList<CriticalPoint> ToRootCriticalPoints(IReadOnlyList<PolynomialAnalysis.RealRoot> roots)
    {
        var points = new List<CriticalPoint>(roots.Count);
        foreach (var root in roots)
        {
            // The parity flag tells SignChart whether the sign flips across the root: for (x − 1)²
            // the multiplicity 2 gives false and the sign is the same on both sides, while for (x
            // − 1)³ it gives true.
            points.Add(new CriticalPoint(
                root.Value,
                root.Probe,
                CriticalPointKind.Root,
                root.Multiplicity,
                IsOdd(root.Multiplicity)));
        }

        return points;
    }

    private static EngineResult<InequalitySolution> SolveRationalCore(
        IReadOnlyList<decimal> numerator, IReadOnlyList<decimal> denominator, InequalityOperator op,
        bool withSteps, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(numerator);
        ArgumentNullException.ThrowIfNull(denominator);

        ct.ThrowIfCancellationRequested();
        // Both analyses are built before either null check, so when numerator and denominator are
        // both zero the numerator failure is the one reported.
        var num = PolynomialAnalysis.Create(numerator, ct);
        var den = PolynomialAnalysis.Create(denominator, ct);
        if (num is null)
        {
            return EngineResult<InequalitySolution>.Fail(
                InequalityErrors.Domain(RationalSurface, "the numerator is identically zero"));
        }
        if (den is null)
        {
            return EngineResult<InequalitySolution>.Fail(
                InequalityErrors.Domain(RationalSurface, "the denominator is identically zero"));
        }

        var criticalPoints = MergeRationalCriticalPoints(num.RealRoots, den.RealRoots);
        // The solution counts as approximate if either side's analysis was.
        var approximate = num.IsApproximate || den.IsApproximate;
        var solution = SignChart.Solve(
            criticalPoints,
            probe =>
            {
                // p/q and p·q have the same sign wherever q ≠ 0, so the product of the two signs
                // stands in for the quotient without any division; the poles themselves are
                // critical points, not probe values.
                int numSign = num.SignAt(probe), denSign = den.SignAt(probe);
                return numSign * denSign;
            },
            op, withSteps, approximate);
        return EngineResult<InequalitySolution>.Ok(solution);
    }

    private static IReadOnlyList<CriticalPoint> MergeRationalCriticalPoints(
        IReadOnlyList<PolynomialAnalysis.RealRoot> numRoots,
        IReadOnlyList<PolynomialAnalysis.RealRoot> denRoots)
    {
        var points = new List<CriticalPoint>(numRoots.Count + denRoots.Count);
        foreach (var r in numRoots)
        {
            points.Add(new CriticalPoint(r.Value, r.Probe, CriticalPointKind.Root, r.Multiplicity, IsOdd(r.Multiplicity)));
        }

        foreach (var d in denRoots)
        {
            // A denominator root is matched to an earlier point only by exact equality of Probe
            // values, not by Value.
            int existing = points.FindIndex(c => c.Probe == d.Probe);
            if (existing >= 0)
            {
                // coincident numerator and denominator root: kept as one pole with the combined multiplicity.
                var combined = points[existing];
                // The parity of the summed multiplicities equals the parity of their difference,
                // which matches the sign behaviour of p·q. For example, (x − 1)/(x − 1)² gives 1 +
                // 2 = 3, which is odd, so the sign flips at the pole at 1.
                int total = combined.Multiplicity + d.Multiplicity;
                points[existing] = new CriticalPoint(combined.Value, combined.Probe, CriticalPointKind.Pole, total, IsOdd(total));
            }
            else
            {
                points.Add(new CriticalPoint(d.Value, d.Probe, CriticalPointKind.Pole, d.Multiplicity, IsOdd(d.Multiplicity)));
            }
        }

        // Numerator and denominator points are appended as two separate runs, so sorting by Probe
        // is what restores left-to-right order for the sign chart.
        points.Sort((a, b) => a.Probe.CompareTo(b.Probe));
        return points;
    }

    private static EngineResult<InequalitySolution> SolveAbsoluteCore(
        IReadOnlyList<decimal> f, decimal k, InequalityOperator op, bool withSteps, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);
        if (f.Count == 0)
        {
            return EngineResult<InequalitySolution>.Fail(
                InequalityErrors.Domain(AbsoluteSurface, "no coefficients supplied for f"));
        }

        // f is taken highest degree first, so only the constant term moves: f = [1, 0] with k = 2
        // gives x − 2 and x + 2.
        var fMinusK = WithConstantOffset(f, -k);
        var fPlusK = WithConstantOffset(f, +k);
        // Any operator other than Lt or Le falls through to the outside branch below.
        bool strict = op is InequalityOperator.Gt or InequalityOperator.Lt;
        bool upper = op is InequalityOperator.Lt or InequalityOperator.Le;

        // |f| < k  <=> f < k AND f > -k ; |f| > k <=> f > k OR f < -k, with ties following (strict ? open : closed).
        if (upper)
        {
            var leftOp = strict ? InequalityOperator.Lt : InequalityOperator.Le;
            var rightOp = strict ? InequalityOperator.Gt : InequalityOperator.Ge;
            // Example: |x| < 2 solves x − 2 < 0 (x < 2) and x + 2 > 0 (x > −2); their intersection
            // is (−2, 2).
            var left = SolvePolynomialCore(AbsoluteSurface, fMinusK, leftOp, withSteps, ct);
            if (!left.IsSuccess)
            {
                // A failed half, such as an offset polynomial reported as identically zero, is
                // returned as is, and the other half is not computed.
                return left;
            }

            var right = SolvePolynomialCore(AbsoluteSurface, fPlusK, rightOp, withSteps, ct);
            if (!right.IsSuccess)
            {
                return right;
            }

            // A negative k needs no special case: |x| < −1 becomes x + 1 < 0 and x − 1 > 0, and
            // intersecting these gives the empty set.
            return EngineResult<InequalitySolution>.Ok(IntervalAlgebra.Intersect(left.Value, right.Value));
        }

        var rightGtOp = strict ? InequalityOperator.Gt : InequalityOperator.Ge;
        var leftLtOp = strict ? InequalityOperator.Lt : InequalityOperator.Le;
        // Example: |x| > 2 solves x − 2 > 0 and x + 2 < 0, giving x > 2 or x < −2.
        var rightOutside = SolvePolynomialCore(AbsoluteSurface, fMinusK, rightGtOp, withSteps, ct);
        if (!rightOutside.IsSuccess)
        {
            return rightOutside;
        }

        var leftOutside = SolvePolynomialCore(AbsoluteSurface, fPlusK, leftLtOp, withSteps, ct);
        if (!leftOutside.IsSuccess)
        {
            return leftOutside;
        }

        // With a negative k the union covers everything: |x| > −1 becomes x + 1 > 0 or x − 1 < 0,
        // which together hold for every real x.
        return EngineResult<InequalitySolution>.Ok(IntervalAlgebra.Union(rightOutside.Value, leftOutside.Value));
    }

    private static decimal[] WithConstantOffset(IReadOnlyList<decimal> descending, decimal offset)
    {
        // The offset is applied to a fresh array, so the caller's coefficient list is left
        // unchanged.
        var copy = new decimal[descending.Count];
        for (int i = 0; i < descending.Count; i++)
        {
            copy[i] = descending[i];
        }

        // The last element is the constant term. The list must be non-empty, which
        // SolveAbsoluteCore checks first, because on an empty array copy[^1] would throw; a sum
        // beyond the decimal range throws OverflowException rather than producing a failed result.
        copy[^1] += offset;
        return copy;
    }

    /// <summary>
    /// The bit test also reports odd negative numbers as odd, since −1 &amp; 1 is 1 in two's
    /// complement.
    /// </summary>
    private static bool IsOdd(int n) => (n & 1) == 1;
}
