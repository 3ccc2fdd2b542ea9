using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.NumericalMethods;

/// <summary>
/// Scalar root finding: Brent (bracketing) and Newton (from an initial guess). Both honour the
/// cancellation token (checked after each function evaluation).
/// </summary>
internal static class RootFinding
{
    /// <summary>IEEE-754 double machine epsilon = 2⁻⁵² ≈ 2.220446049250313e-16, the smallest positive double
    /// δ such that 1 + δ ≠ 1. Used for the finite-difference step in <see cref="Newton(Func{double, double}, double, double, double, int, CancellationToken)"/>
    /// and the tolerance floor in <see cref="Brent"/>.</summary>
    internal const double MachineEpsilon = 2.220446049250313e-16;

    /// <summary>Brent–Dekker: guaranteed-convergent bracketing root finder. Requires <c>f(a)</c> and
    /// <c>f(b)</c> to have opposite signs. Combines bisection with inverse quadratic interpolation;
    /// converges superlinearly on smooth functions while retaining bisection's worst-case guarantee.</summary>
    public static RootResult Brent(Func<double, double> f, double a, double b, double rtol, double atol, int maxIter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);
        var fa = f(a);
        ct.ThrowIfCancellationRequested();
        var fb = f(b);
        ct.ThrowIfCancellationRequested();
        // Convention: |f(b)| ≤ |f(c)| where c is the contrapoint with opposite sign. Align on entry.
        double a2 = a, c = a, fa2 = fa, fc = fa, b2 = b, fb2 = fb;
        var d = b2 - a2;       // the last step
        var e = d;             // the step before last
        for (var it = 1; it <= maxIter; it++)
        {
            // Keep b as the best estimate: swap b and c when the contrapoint has the smaller residual.
            if (Math.Abs(fc) < Math.Abs(fb2))
            {
                // a2 temporarily holds the old b during the swap and ends equal to c, which the a2
                // == c test below relies on.
                a2 = b2; b2 = c; c = a2;
                fa2 = fb2; fb2 = fc; fc = fa2;
            }
            // The tolerance has a floor of 2ε·|b| so the stopping test can be met even when atol
            // and rtol are 0.
            var tol = 2.0 * MachineEpsilon * Math.Abs(b2) + 0.5 * (atol + rtol * Math.Abs(b2));
            var m = 0.5 * (c - b2);
            // m is half the bracket width toward c, so |m| ≤ tol means the root lies within tol of
            // b.
            if (Math.Abs(m) <= tol || fb2 == 0.0) return new RootResult(true, b2, it);

            // Bisect when the previous step was already tiny or the last iterate did not reduce
            // the residual.
            if (Math.Abs(e) < tol || Math.Abs(fa2) <= Math.Abs(fb2))
            {
                // Bisection.
                d = m; e = m;
            }
            else
            {
                // Inverse quadratic interpolation when possible, else linear (secant).
                var s = fb2 / fa2;
                double p, q;
                // With only two distinct points, fall back to the secant step.
                if (a2 == c)
                {
                    p = 2.0 * m * s;
                    q = 1.0 - s;
                }
                else
                {
                    var r = fa2 / fc;
                    var s2 = fb2 / fc;
                    p = s * (2.0 * m * r * (r - s2) - (b2 - a2) * (s2 - 1.0));
                    q = (r - 1.0) * (s2 - 1.0) * (s - 1.0);
                }
                // Makes p non-negative so that d = p/q carries the sign of q.
                if (p > 0.0) q = -q; else p = -p;
                // Accept interpolation only if it stays well inside the bracket and is smaller
                // than half the step before last; otherwise bisect to keep the worst-case
                // guarantee.
                if (2.0 * p < Math.Min(3.0 * m * q - Math.Abs(tol * q), Math.Abs(e * q)))
                {
                    e = d;
                    d = p / q;
                }
                else
                {
                    d = m; e = m;
                }
            }
            a2 = b2; fa2 = fb2;
            // Always move by at least tol, so the iterate advances even when the interpolated step
            // is negligibly small.
            b2 += Math.Abs(d) > tol ? d : (m > 0 ? tol : -tol);
            fb2 = f(b2);
            ct.ThrowIfCancellationRequested();
            // If the new residual has the same sign as at c, the root now lies between a2 and b2,
            // so the contrapoint moves to a2.
            if (Math.Sign(fb2) == Math.Sign(fc)) { c = a2; fc = fa2; d = b2 - a2; e = d; }
        }
        // Non-converged results report maxIter as the iteration count.
        return new RootResult(false, b2, maxIter);
    }

    /// <summary>Newton's method with a central-difference numerical derivative.
    /// From the <paramref name="x0"/> guess; iterates <c>x ← x − f(x)/f′(x)</c> until
    /// <c>|Δx| ≤ atol + rtol·|x|</c> or <paramref name="maxIter"/> is exhausted.
    /// </summary>
    public static RootResult Newton(Func<double, double> f, double x0, double rtol, double atol, int maxIter, CancellationToken ct)
        => Newton(f, x0, rtol, atol, maxIter, onIteration: null, ct);

    /// <summary>Newton's method with a per-iteration trace hook. The optional
    /// <paramref name="onIteration"/> callback receives the 1-based iteration index,
    /// the current <c>x</c>, and <c>f(x)</c> BEFORE the step is applied; on convergence it
    /// is called once more with the converged <c>x</c> and <c>f(x)</c>.</summary>
    public static RootResult Newton(Func<double, double> f, double x0, double rtol, double atol, int maxIter, Action<int, double, double>? onIteration, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);
        var x = x0;
        var fx = f(x);
        ct.ThrowIfCancellationRequested();
        for (var it = 1; it <= maxIter; it++)
        {
            // Emit the iteration state BEFORE applying the step.
            onIteration?.Invoke(it, x, fx);

            // Newton step Δx = −f(x)/f′(x), with f′ replaced by a central difference.
            if (fx == 0.0) return new RootResult(true, x, it);
            // Step ε^(1/3)·max(1, |x|) balances truncation and rounding for a central difference;
            // example: near 6.06e-6 at |x| ≤ 1.
            var h = Math.Cbrt(MachineEpsilon) * Math.Max(1.0, Math.Abs(x));
            var fp_plus = f(x + h);
            ct.ThrowIfCancellationRequested();
            var fp_minus = f(x - h);
            ct.ThrowIfCancellationRequested();
            var fp = (fp_plus - fp_minus) / (2.0 * h);
            double step;
            // Example of the fallback: x = 4, fx > 0 gives step = −2, so next = 6.
            if (fp == 0.0 || double.IsNaN(fp) || double.IsInfinity(fp))
            {
                // Flat or undefined derivative: take a fixed step of max(|x|, 1)/2
                // so the iterate still moves.
                step = (fx > 0.0 ? -1.0 : 1.0) * Math.Max(Math.Abs(x), 1.0) * 0.5;
            }
            else
            {
                step = fx / fp;
            }
            var next = x - step;
            // A non-finite iterate stops the search and returns the last finite x, reported as
            // non-converged.
            if (double.IsNaN(next) || double.IsInfinity(next)) return new RootResult(false, x, it);
            var tol = atol + rtol * Math.Abs(next);
            if (Math.Abs(next - x) <= tol)
            {
                // On convergence: emit the final entry with the converged x and f(x).
                onIteration?.Invoke(it + 1, next, f(next));
                return new RootResult(true, next, it);
            }
            x = next;
            fx = f(x);
            ct.ThrowIfCancellationRequested();
        }
        return new RootResult(false, x, maxIter);
    }
}
