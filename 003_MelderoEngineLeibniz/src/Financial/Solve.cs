namespace Meldero.Engine.Leibniz.Financial;

/// <summary>
/// Newton-Raphson with bisection fallback, used by FIN-02 <c>tvm_iy</c>.
/// </summary>
internal static class Solve
{
    private const double DerivativeStep = 1e-7;
    private const double SecondaryResidualFactor = 1000d;

    public static bool NewtonWithBisection(Func<double, double> f, double initial, double lo, double hi,
        double tolerance, double residualScale, int maxIterations, out double root)
    {
        root = initial;
        // The residual criterion is relative to the cash-flow scale, with an absolute floor of 1.
        // The looser secondary bound only applies together with step-size convergence.
        double residualDenominator = Math.Max(1d, residualScale);
        double primaryResidualBound = tolerance * residualDenominator;
        double secondaryResidualBound = SecondaryResidualFactor * tolerance * residualDenominator;
        // A sign change, or a zero, between the ends means [lo, hi] holds a root, and the
        // bisection fallback stays inside it.
        double flo = f(lo), fhi = f(hi);
        bool bracketed = flo * fhi <= 0d;
        if (!bracketed)
        {
            // If the ends share a sign, 200 equal subintervals are scanned for the first sign
            // change to narrow the bracket. If none is found, the search runs as pure Newton with
            // no bracket.
            double plo = lo, pflo = flo; const int steps = 200; double span = (hi - lo) / steps;
            for (int s = 1; s <= steps; s++)
            {
                double x0 = lo + s * span, fx = f(x0);
                if (pflo * fx <= 0d) { lo = plo; hi = x0; flo = pflo; fhi = fx; bracketed = true; break; }
                plo = x0; pflo = fx;
            }
        }
        double x = initial;
        // A start outside the bracket would let the first Newton step escape it, so the midpoint
        // is used instead.
        if (x < lo || x > hi) x = 0.5 * (lo + hi);
        double fx0 = f(x);
        for (int iter = 0; iter < maxIterations; iter++)
        {
            if (Math.Abs(fx0) <= primaryResidualBound) { root = x; return true; }
            if (bracketed)
            {
                // The bracket is shrunk around the current point before stepping, so the bisection
                // fallback always halves an interval that still contains the sign change.
                if (flo * fx0 <= 0d) { hi = x; fhi = fx0; } else { lo = x; flo = fx0; }
            }
            // The step is relative for large |x| and absolute (1e-7) near zero, keeping the
            // central difference accurate across scales.
            double h = DerivativeStep * Math.Max(1d, Math.Abs(x));
            double derivative = (f(x + h) - f(x - h)) / (2d * h);
            double candidate;
            if (Math.Abs(derivative) > 1e-300)
            {
                double newton = x - fx0 / derivative;
                // A Newton step that would leave the bracket is replaced by bisection.
                candidate = !bracketed || (newton > lo && newton < hi) ? newton : 0.5 * (lo + hi);
            }
            else candidate = bracketed ? 0.5 * (lo + hi) : x + h;

            double y = f(candidate);
            // Step-size convergence is accepted only when the residual is also small, so a tiny
            // step far from a root does not end the search.
            if (Math.Abs(candidate - x) <= tolerance * Math.Max(1d, Math.Abs(candidate))
                && Math.Abs(y) <= secondaryResidualBound) { root = candidate; return true; }
            x = candidate;
            fx0 = y;
        }
        // The last candidate is still accepted after the iteration limit if its residual meets the
        // primary bound.
        if (Math.Abs(fx0) <= primaryResidualBound) { root = x; return true; }
        return false;
    }
}
