using System;
using System.Collections.Generic;
using Meldero.Engine.Leibniz.NumericalMethods;

namespace Meldero.Engine.Leibniz.Equations;

/// <summary>
/// Numeric rung (<c>equation_numeric</c>): SIGN-CHANGE bounded scan (every sign-change bracket over a supplied
/// range, roots via bounded Brent) and NEWTON from a guess. A non-converged root is reported as a failure, never
/// as a converged value. The residual, the iteration count and the optional Newton trajectory are surfaced.
/// Surface id <c>equation_numeric</c>.
/// </summary>
public static class NumericEquationSolver
{
    public const string Surface = "equation_numeric";

    /// <summary>Sign-change bounded scan: every sign-change sub-interval is refined with Brent; exact zeros at
    /// sample points are recorded directly.</summary>
    public static EngineResult<NumericSolution> AutoScan(Func<double, double> f, decimal lo, decimal hi, int samples, System.Threading.CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);
        if (hi <= lo) return EngineResult<NumericSolution>.Fail(EquationErrors.Domain(Surface, "scan range high bound must be greater than the low bound"));
        if (samples < 1) return EngineResult<NumericSolution>.Fail(EquationErrors.Domain(Surface, "the scan must use at least one sub-interval"));

        // Checking after the conversion catches bounds whose double value is not finite.
        double a = (double)lo, b = (double)hi;
        if (!double.IsFinite(a) || !double.IsFinite(b))
            return EngineResult<NumericSolution>.Fail(EquationErrors.Domain(Surface, "scan range bounds must be finite"));

        // For example, lo = 0, hi = 10 and samples = 4 give a step of 2.5, so the samples fall at
        // 0, 2.5, 5, 7.5 and 10.
        double step = (b - a) / samples;
        var roots = new List<NumericRoot>();
        double pL = a;
        double fL = f(pL);
        ct.ThrowIfCancellationRequested();
        if (fL == 0.0) AddRoot(roots, pL, f(pL), 0, pL, pL);
        for (int i = 1; i <= samples; i++)
        {
            ct.ThrowIfCancellationRequested();
            // The last point is set to b itself, so rounding in a + i * step never leaves the
            // range short of or past the high bound.
            double pR = i == samples ? b : a + i * step;
            double fR = f(pR);
            // An exact zero at a sample is recorded with zero iterations and a degenerate bracket,
            // and it also skips the Brent call for that sub-interval.
            if (fR == 0.0) { AddRoot(roots, pR, fR, 0, pR, pR); }
            else if (double.IsFinite(fL) && double.IsFinite(fR) && Math.Sign(fL) != Math.Sign(fR))
            {
                var r = RootFinding.Brent(f, pL, pR, rtol: 1e-9, atol: 1e-12, maxIter: 1000, ct);
                // A bracket that does not converge is left out without any message, so it never
                // appears as a root.
                if (r.Converged) AddRoot(roots, r.Root, f(r.Root), r.Iterations, pL, pR);
            }
            // The right end becomes the next left end, so each sample is evaluated only once.
            pL = pR; fL = fR;
        }
        // The scan produces no Newton trajectory, so the residual summary stays empty.
        return EngineResult<NumericSolution>.Ok(new NumericSolution(roots, System.Array.Empty<NewtonIterationStep>()));
    }

    /// <summary>NEWTON from a guess (<see cref="RootFinding.Newton"/>).
    /// A non-converged root is a FAILURE result, never a falsely-converged value. The trace is optional (withTrace);
    /// otherwise <see cref="NumericSolution.ResidualSummary"/> stays empty.</summary>
    public static EngineResult<NumericSolution> SolveFromGuess(Func<double, double> f, decimal x0, bool withTrace, System.Threading.CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);
        double x = (double)x0;
        if (!double.IsFinite(x)) return EngineResult<NumericSolution>.Fail(EquationErrors.Domain(Surface, "the initial guess must be finite"));

        // trace lambda (if present): record the coordinate and residual of each iteration.
        var trace = new List<NewtonIterationStep>();
        bool traceOverflow = false;
        Action<int,double,double>? traceAction = withTrace
            ? (i, xx, ffx) =>
            {
                if (Math.Abs(xx) < (double)decimal.MaxValue && Math.Abs(ffx) < (double)decimal.MaxValue)
                    trace.Add(new NewtonIterationStep(i, (decimal)xx, (decimal)ffx));
                else traceOverflow = true;
            }
            : null;

        var res = RootFinding.Newton(f, x, rtol: 1e-9, atol: 1e-12, maxIter: 1000, traceAction, ct);
        if (!res.Converged || traceOverflow)
            return EngineResult<NumericSolution>.Fail(EquationErrors.Convergence(Surface, res.Iterations));
        var residual = (decimal)f(res.Root);
        return EngineResult<NumericSolution>.Ok(new NumericSolution(
            new List<NumericRoot> { new NumericRoot((decimal)res.Root, residual, res.Iterations, x0, x0) },
            trace));
    }

    private static void AddRoot(List<NumericRoot> roots, double x, double residual, int iterations, double bracketLo, double bracketHi)
    {
        foreach (var r in roots)
        {
            // Two roots closer than 1e-7 times max(1, |x|) count as one, so a root found by Brent
            // and again as an exact sample zero is kept once; e.g. near x = 100 the tolerance is
            // 1e-5.
            if (Math.Abs((double)r.X - x) <= 1e-7 * Math.Max(1.0, Math.Abs(x))) return; // near-duplicate merged
        }
        var nr = new NumericRoot((decimal)x, (decimal)residual, iterations, (decimal)bracketLo, (decimal)bracketHi);
        int idx = 0;
        while (idx < roots.Count && roots[idx].X < nr.X) idx++;
        roots.Insert(idx, nr);
    }
}
