/*
 * Builds piecewise cubic interpolants through a set of knots and evaluates them at a single point.
 * Each interval stores coefficients in powers of the offset from its left knot. The natural
 * factory solves a tridiagonal system for the second derivatives at each knot. The Akima and
 * monotone factories instead compute one tangent per knot and turn those tangents into Hermite
 * coefficients. None of the factories validates its input: they divide by knot spacings, so x must
 * be strictly increasing, with at least two points, or three for the natural spline.
 */
namespace Meldero.Engine.Leibniz.NumericalMethods;

internal sealed class CubicSpline
{
    /// <summary>
    /// Knot abscissae, stored as the array the factory received rather than a copy, so a later
    /// change by the caller would move the interval search. This array has one more entry than each
    /// coefficient array.
    /// </summary>
    private readonly double[] _x;
    /// <summary>
    /// Per-interval coefficients of a + b·t + c·t² + d·t³, where t = q − x[i]. a holds y[i] and b
    /// holds the slope at x[i].
    /// </summary>
    private readonly double[] _a;
    private readonly double[] _b;
    private readonly double[] _c;
    private readonly double[] _d;

    private CubicSpline(double[] x, double[] a, double[] b, double[] c, double[] d)
    {
        _x = x; _a = a; _b = b; _c = c; _d = d;
    }

    /// <summary>
    /// Solves for the second derivative m at every knot, with m fixed at zero at both ends, and
    /// then converts these values to coefficients. Example: for x = {0,1,2} and y = {0,1,0}, the
    /// only interior row is 4·m1 = −12, so m = {0, −3, 0}.
    /// </summary>
    public static CubicSpline NaturalSpline(double[] x, double[] y)
    {
        int n = x.Length;
        int intervals = n - 1;
        var h = new double[intervals];
        for (int i = 0; i < intervals; i++) h[i] = x[i + 1] - x[i];

        var sub = new double[n];
        var diag = new double[n];
        var sup = new double[n];
        var rhs = new double[n];

        // The identity end rows, with a zero right side, force m[0] = m[n−1] = 0. sub[n−1] and
        // sup[0] stay zero, so these rows are decoupled from their neighbours.
        diag[0] = 1.0; diag[n - 1] = 1.0;
        for (int i = 1; i < n - 1; i++)
        {
            sub[i] = h[i - 1];
            diag[i] = 2.0 * (h[i - 1] + h[i]);
            sup[i] = h[i];
            // Six times the change in secant slope across knot i, which is the condition that
            // keeps the first derivative continuous there.
            rhs[i] = 6.0 * ((y[i + 1] - y[i]) / h[i] - (y[i] - y[i - 1]) / h[i - 1]);
        }

        var m = SolveTridiagonal(sub, diag, sup, rhs);
        return FromSecondDerivatives(x, y, h, m);
    }

    private static CubicSpline FromSecondDerivatives(double[] x, double[] y, double[] h, double[] m)
    {
        int intervals = x.Length - 1;
        var a = new double[intervals];
        var b = new double[intervals];
        var c = new double[intervals];
        var d = new double[intervals];
        for (int i = 0; i < intervals; i++)
        {
            a[i] = y[i];
            c[i] = m[i] / 2.0;
            // With the example m = {0, −3, 0}, interval 0 gets c = 0, d = −0.5 and b = 1.5, and at
            // t = 1 the cubic gives 1.5 − 0.5 = y[1] = 1.
            d[i] = (m[i + 1] - m[i]) / (6.0 * h[i]);
            b[i] = (y[i + 1] - y[i]) / h[i] - h[i] * (2.0 * m[i] + m[i + 1]) / 6.0;
        }
        return new CubicSpline(x, a, b, c, d);
    }

    public static CubicSpline AkimaSpline(double[] x, double[] y)
    {
        int n = x.Length;
        int intervals = n - 1;

        // Secant slopes sit at indices 2..intervals+1, with two extrapolated ghost slopes on each
        // side, so the tangent loop can read four slopes around every knot, end knots included.
        var slopeMap = new double[intervals + 4];
        for (int i = 0; i < intervals; i++)
            slopeMap[i + 2] = (y[i + 1] - y[i]) / (x[i + 1] - x[i]);

        // With one interval there is only one real slope, so it is copied before the ghosts are
        // extrapolated.
        if (intervals == 1) slopeMap[3] = slopeMap[2];
        // Ghost slopes continue the slope sequence linearly; for example, real slopes 1 then 3
        // give left ghosts of −1 and then −3.
        slopeMap[1] = 2.0 * slopeMap[2] - slopeMap[3];
        slopeMap[0] = 2.0 * slopeMap[1] - slopeMap[2];
        slopeMap[intervals + 2] = 2.0 * slopeMap[intervals + 1] - slopeMap[intervals];
        slopeMap[intervals + 3] = 2.0 * slopeMap[intervals + 2] - slopeMap[intervals + 1];

        var tangent = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Each neighbouring slope is weighted by the size of the jump between the two slopes
            // on the far side, so the tangent follows the smoother side. When both jumps are zero,
            // the two slopes are averaged to avoid 0/0.
            double numLeft = Math.Abs(slopeMap[i + 3] - slopeMap[i + 2]);
            double numRight = Math.Abs(slopeMap[i + 1] - slopeMap[i]);
            if (numLeft + numRight == 0.0)
                tangent[i] = 0.5 * (slopeMap[i + 1] + slopeMap[i + 2]);
            else
                tangent[i] = (numLeft * slopeMap[i + 1] + numRight * slopeMap[i + 2]) / (numLeft + numRight);
        }
        return FromHermite(x, y, tangent);
    }

    public static CubicSpline MonotoneSpline(double[] x, double[] y)
    {
        int n = x.Length;
        int intervals = n - 1;

        var secant = new double[intervals];
        for (int i = 0; i < intervals; i++)
            secant[i] = (y[i + 1] - y[i]) / (x[i + 1] - x[i]);

        var tangent = new double[n];
        // End tangents come from a one-sided three-point estimate. With a single interval, the
        // same secant and width are passed twice, which makes EndSlope return that secant
        // unchanged.
        tangent[0] = EndSlope(secant[0], intervals > 1 ? secant[1] : secant[0],
                              x[1] - x[0], intervals > 1 ? x[2] - x[1] : x[1] - x[0]);
        tangent[n - 1] = EndSlope(secant[intervals - 1], intervals > 1 ? secant[intervals - 2] : secant[intervals - 1],
                                   x[n - 1] - x[n - 2], intervals > 1 ? x[n - 2] - x[n - 3] : x[n - 1] - x[n - 2]);

        for (int i = 1; i < n - 1; i++)
        {
            // A sign change or a flat secant marks an extremum or a plateau, so the tangent is
            // zeroed to keep the curve from overshooting the data.
            if (secant[i - 1] * secant[i] <= 0.0)
            {
                tangent[i] = 0.0;
            }
            else
            {
                double h0 = x[i] - x[i - 1];
                double h1 = x[i + 1] - x[i];
                double w1 = 2.0 * h1 + h0;
                double w2 = h1 + 2.0 * h0;
                // Weighted harmonic mean of the two secants, which lies between them and has their
                // common sign; for example, equal widths with secants 1 and 3 give 6 / (3 + 1) =
                // 1.5.
                tangent[i] = (w1 + w2) / (w1 / secant[i - 1] + w2 / secant[i]);
            }
        }
        return FromHermite(x, y, tangent);
    }

    private static double EndSlope(double d0, double d1, double h0, double h1)
    {
        // Slope estimate at the end knot, which is then bounded. It becomes zero when its sign
        // disagrees with the first secant, and it is capped at 3·d0 when the first two secants
        // change sign.
        double m = ((2.0 * h0 + h1) * d0 - h0 * d1) / (h0 + h1);
        if (m * d0 <= 0.0) return 0.0;
        if (d0 * d1 <= 0.0 && Math.Abs(m) > Math.Abs(3.0 * d0))
            return 3.0 * d0;
        return m;
    }

    private static CubicSpline FromHermite(double[] x, double[] y, double[] slope)
    {
        int intervals = x.Length - 1;
        var a = new double[intervals];
        var b = new double[intervals];
        var c = new double[intervals];
        var d = new double[intervals];
        for (int i = 0; i < intervals; i++)
        {
            double h = x[i + 1] - x[i];
            double secant = (y[i + 1] - y[i]) / h;
            a[i] = y[i];
            b[i] = slope[i];
            // c and d are chosen so the cubic reaches y[i+1] with slope slope[i+1] at t = h.
            c[i] = (3.0 * secant - 2.0 * slope[i] - slope[i + 1]) / h;
            d[i] = (slope[i] + slope[i + 1] - 2.0 * secant) / (h * h);
        }
        return new CubicSpline(x, a, b, c, d);
    }

    public double Evaluate(double q)
    {
        int n = _x.Length;
        // Queries outside the knots extend the end cubics. A query equal to the last knot uses the
        // last interval at t = h.
        if (q <= _x[0]) return EvaluateSegment(0, q);
        if (q >= _x[n - 1]) return EvaluateSegment(n - 2, q);

        int lo = 0, hi = n - 1;
        // Binary search that keeps _x[lo] ≤ q < _x[hi]. It stops when hi = lo + 1, so lo is the
        // interval that holds q.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (_x[mid] <= q) lo = mid; else hi = mid;
        }
        return EvaluateSegment(lo, q);
    }

    private double EvaluateSegment(int i, double q)
    {
        double t = q - _x[i];
        return _a[i] + t * (_b[i] + t * (_c[i] + t * _d[i]));
    }

    /// <summary>
    /// Thomas algorithm: a forward sweep removes the subdiagonal into cp and dp, then back
    /// substitution recovers the unknowns. There is no pivoting; the spline rows are diagonally
    /// dominant whenever all knot spacings are positive, since 2(h0 + h1) exceeds h0 + h1.
    /// </summary>
    private static double[] SolveTridiagonal(double[] sub, double[] diag, double[] sup, double[] rhs)
    {
        int n = diag.Length;
        var cp = new double[n];
        var dp = new double[n];
        cp[0] = sup[0] / diag[0];
        dp[0] = rhs[0] / diag[0];
        for (int i = 1; i < n; i++)
        {
            double denom = diag[i] - sub[i] * cp[i - 1];
            cp[i] = sup[i] / denom;
            dp[i] = (rhs[i] - sub[i] * dp[i - 1]) / denom;
        }
        var x = new double[n];
        x[n - 1] = dp[n - 1];
        for (int i = n - 2; i >= 0; i--)
            x[i] = dp[i] - cp[i] * x[i + 1];
        return x;
    }
}
