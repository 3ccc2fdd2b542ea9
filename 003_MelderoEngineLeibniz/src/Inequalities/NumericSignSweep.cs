using Meldero.Engine.Leibniz.Equations;
using Meldero.Engine.Leibniz.NumericalMethods;

namespace Meldero.Engine.Leibniz.Inequalities;

/// <summary>
/// Sign sweep of a non-polynomial f over [lo, hi]: sign changes between samples are refined with
/// Brent into roots, or kept as poles where |f| grows towards the change. The sign chart over
/// those points is then cut to the range.
/// </summary>
internal static class NumericSignSweep
{
    public static EngineResult<InequalitySolution> Solve(Func<double, double> f, decimal lo, decimal hi,
        InequalityOperator op, int samples, bool withSteps, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);
        if (hi <= lo)
            return EngineResult<InequalitySolution>.Fail(InequalityErrors.Domain(InequalitySolver.NumericSurface,
                "range high bound must be greater than the low bound"));
        if (samples < 1)
            return EngineResult<InequalitySolution>.Fail(InequalityErrors.Domain(InequalitySolver.NumericSurface,
                "the sweep must use at least one sub-interval"));

        double a = (double)lo, b = (double)hi, step = (b - a) / samples;
        var critical = new List<CriticalPoint>();
        double xL = a, fL = f(a);
        if (fL == 0.0) critical.Add(Point(a, CriticalPointKind.Root));
        for (var i = 1; i <= samples; i++)
        {
            ct.ThrowIfCancellationRequested();
            var xR = i == samples ? b : a + i * step;
            var fR = f(xR);
            if (fR == 0.0 && fL != 0.0)
            {
                critical.Add(Point(xR, CriticalPointKind.Root));
            }
            else if (fL != 0.0 && fR != 0.0 && !double.IsNaN(fL) && !double.IsNaN(fR) && Math.Sign(fL) != Math.Sign(fR))
            {
                var r = RootFinding.Brent(f, xL, xR, rtol: 1e-12, atol: 1e-15, maxIter: 1000, ct);
                var x = r.Converged ? r.Root : (xL + xR) / 2;
                // At a root |f| falls below both ends; across a pole it rises above them.
                var isRoot = r.Converged && Math.Abs(f(x)) <= Math.Min(Math.Abs(fL), Math.Abs(fR));
                critical.Add(Point(x, isRoot ? CriticalPointKind.Root : CriticalPointKind.Pole));
            }
            xL = xR;
            fL = fR;
        }

        int SignOf(decimal probe)
        {
            var v = f((double)Math.Clamp(probe, lo, hi));
            return double.IsNaN(v) ? 0 : Math.Sign(v);
        }

        var solution = SignChart.Solve(critical, SignOf, op, withSteps, approximate: true);
        var clipped = solution.Intervals.Select(iv => new SolutionInterval(
            iv.Lo ?? SolvedNumber.FromDecimal(lo),
            iv.Hi ?? SolvedNumber.FromDecimal(hi),
            iv.Lo is not null && iv.LoOpen,
            iv.Hi is not null && iv.HiOpen)).ToList();
        return EngineResult<InequalitySolution>.Ok(solution with
        {
            Classification = clipped.Count == 0 ? InequalityClass.Empty : InequalityClass.Bounded,
            Intervals = clipped,
        });
    }

    private static CriticalPoint Point(double x, CriticalPointKind kind)
        => new(SolvedNumber.FromDecimal((decimal)x), (decimal)x, kind, 1, true);
}
