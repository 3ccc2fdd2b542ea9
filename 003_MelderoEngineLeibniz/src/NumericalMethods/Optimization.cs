/*
 * Minimizes scalar functions. Minimize1d narrows a bracket [a, b] around a minimum by alternating
 * parabolic interpolation with golden-section steps. MinimizeNd dispatches to a Nelder-Mead
 * simplex search or to BFGS, which uses central-difference gradients and a backtracking line
 * search. The helpers work on jagged arrays, and SortSimplex keeps each vertex paired with its
 * function value. Each result carries a converged flag, the best point, its value and the
 * iteration count, and cancellation is checked after function evaluations.
 */
namespace Meldero.Engine.Leibniz.NumericalMethods;

/// <summary>Derivative-free and gradient-based minimization primitives.</summary>
internal static class Optimization
{
    private const double GoldenRatio = 0.3819660112501051; // 2 - φ
    private const double ZEps = 1e-18;

    /// <summary>Brent's method for bounded 1D minimization.</summary>
    public static Minimize1dResult Minimize1d(
        Func<double, double> f,
        double a,
        double b,
        double rtol,
        double atol,
        int maxIter,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);

        // The bounds are swapped so that a < b holds for the rest of the search.
        if (a > b)
        {
            (a, b) = (b, a);
        }

        // The search starts at the golden point; for example a = 0 and b = 1 give x of about
        // 0.382.
        var x = a + (GoldenRatio * (b - a));
        // x holds the best point so far, w the second best and v the previous w. e is the step
        // size from two iterations back, and d is the last step.
        var w = x;
        var v = x;
        var fx = f(x);
        ct.ThrowIfCancellationRequested();
        var fw = fx;
        var fv = fx;
        var e = 0.0;
        var d = 0.0;

        for (var iter = 1; iter <= maxIter; iter++)
        {
            var xm = 0.5 * (a + b);
            var tol1 = (rtol * Math.Abs(x)) + atol;
            var tol2 = 2 * tol1;

            // The test passes when both ends of [a, b] lie within 2 * tol1 of x, so x is known to
            // that accuracy.
            if (Math.Abs(x - xm) <= tol2 - (0.5 * (b - a)))
            {
                return new Minimize1dResult(true, x, fx, iter);
            }

            var useGolden = true;
            // A parabola is tried only when the step before last was larger than tol1; otherwise a
            // golden-section step is taken.
            if (Math.Abs(e) > tol1)
            {
                // The parabola passes through (x, fx), (w, fw) and (v, fv), and its vertex is at x
                // + p/q. The sign of q is then moved into p so that q is non-negative.
                var r = (x - w) * (fx - fv);
                var q = (x - v) * (fx - fw);
                var p = ((x - v) * q) - ((x - w) * r);
                q = 2 * (q - r);
                if (q > 0)
                {
                    p = -p;
                }

                q = Math.Abs(q);
                var prevE = e;
                e = d;
                // The parabolic step is accepted only if it is smaller than half the step before
                // last and lands strictly inside (a, b). This prevents oscillation and escape from
                // the bracket.
                if (Math.Abs(p) < Math.Abs(0.5 * q * prevE) && p > q * (a - x) && p < q * (b - x))
                {
                    d = p / q;
                    var u = x + d;
                    // A trial point too close to either end is replaced by a tol1 step toward the
                    // midpoint.
                    if ((u - a) < tol2 || (b - u) < tol2)
                    {
                        d = x < xm ? tol1 : -tol1;
                    }

                    useGolden = false;
                }
            }

            if (useGolden)
            {
                // The golden-section step goes into the larger of the two segments on either side
                // of x.
                e = x >= xm ? a - x : b - x;
                d = GoldenRatio * e;
            }

            // Evaluations always lie at least tol1 away from x, because closer points cannot be
            // told apart at this tolerance.
            var u2 = Math.Abs(d) >= tol1 ? x + d : x + (d >= 0 ? tol1 : -tol1);
            var fu = f(u2);
            ct.ThrowIfCancellationRequested();

            // On improvement, the bound on the far side of x moves to x, and the history shifts: v
            // ← w, w ← x, x ← u2.
            if (fu <= fx)
            {
                if (u2 >= x)
                {
                    a = x;
                }
                else
                {
                    b = x;
                }

                v = w;
                fv = fw;
                w = x;
                fw = fx;
                x = u2;
                fx = fu;
            }
            else
            {
                // On no improvement, u2 becomes the new bound on its side. u2 is kept as w or v
                // only if it beats them, or if they coincide with x.
                if (u2 < x)
                {
                    a = u2;
                }
                else
                {
                    b = u2;
                }

                if (fu <= fw || w == x)
                {
                    v = w;
                    fv = fw;
                    w = u2;
                    fw = fu;
                }
                else if (fu <= fv || v == x || v == w)
                {
                    v = u2;
                    fv = fu;
                }
            }
        }

        return new Minimize1dResult(false, x, fx, maxIter);
    }

    public static MinimizeNdResult MinimizeNd(
        Func<double[], double> f,
        double[] x0,
        MinimizeMethod method,
        double rtol,
        int maxIter,
        CancellationToken ct)
    {
        // Any method other than Bfgs falls back to Nelder-Mead.
        return method switch
        {
            MinimizeMethod.NelderMead => NelderMead(f, x0, rtol, maxIter, ct),
            MinimizeMethod.Bfgs => Bfgs(f, x0, rtol, maxIter, ct),
            _ => NelderMead(f, x0, rtol, maxIter, ct),
        };
    }

    private static MinimizeNdResult NelderMead(Func<double[], double> f, double[] x0, double rtol, int maxIter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);

        var n = x0.Length;
        var simplex = new double[n + 1][];
        var fval = new double[n + 1];

        // The initial simplex is x0 plus one vertex per coordinate, each moved by 5% of that
        // coordinate, or by 0.00025 when the coordinate is zero. For example x0 = (2, 0) adds
        // (2.1, 0) and (2, 0.00025).
        simplex[0] = (double[])x0.Clone();
        for (var i = 0; i < n; i++)
        {
            var vertex = (double[])x0.Clone();
            var step = x0[i] != 0.0 ? 0.05 * x0[i] : 0.00025;
            vertex[i] += step;
            simplex[i + 1] = vertex;
        }

        for (var i = 0; i <= n; i++)
        {
            fval[i] = f(simplex[i]);
            ct.ThrowIfCancellationRequested();
        }

        var iter = 0;
        for (var iteration = 1; iteration <= maxIter; iteration++)
        {
            iter = iteration;
            ct.ThrowIfCancellationRequested();

            // After sorting, simplex[0] is the best vertex and simplex[n] the worst.
            SortSimplex(simplex, fval);

            // Convergence is reached when no vertex lies farther from the best vertex than rtol *
            // (1 + |best|).
            if (SimplexDiameter(simplex) <= rtol * (1.0 + VectorNorm(simplex[0])))
            {
                return new MinimizeNdResult(true, simplex[0], fval[0], iter);
            }

            // The centroid is taken over all vertices except the worst.
            var centroid = new double[n];
            for (var i = 0; i < n; i++)
            {
                for (var j = 0; j < n; j++)
                {
                    centroid[j] += simplex[i][j];
                }
            }

            for (var j = 0; j < n; j++)
            {
                centroid[j] /= n;
            }

            var reflected = Combine(centroid, simplex[n], 1.0);
            var fReflected = f(reflected);
            ct.ThrowIfCancellationRequested();

            // If the reflected point beats the current best, expansion to twice the reflection
            // distance is tried, and the better of the two is kept.
            if (fReflected < fval[0])
            {
                var expanded = Combine(centroid, simplex[n], 2.0);
                var fExp = f(expanded);
                ct.ThrowIfCancellationRequested();
                if (fExp < fReflected)
                {
                    simplex[n] = expanded;
                    fval[n] = fExp;
                }
                else
                {
                    simplex[n] = reflected;
                    fval[n] = fReflected;
                }
            }
            else if (fReflected < fval[n - 1])
            {
                simplex[n] = reflected;
                fval[n] = fReflected;
            }
            else
            {
                // Otherwise the search contracts halfway from the centroid toward the worst
                // vertex.
                var contracted = ContractToward(centroid, simplex[n], 0.5);
                var fContract = f(contracted);
                ct.ThrowIfCancellationRequested();
                if (fContract < fval[n])
                {
                    simplex[n] = contracted;
                    fval[n] = fContract;
                }
                else
                {
                    // If contraction fails, every vertex is pulled halfway toward the best one and
                    // re-evaluated. This costs n evaluations.
                    for (var i = 1; i <= n; i++)
                    {
                        for (var j = 0; j < n; j++)
                        {
                            simplex[i][j] = simplex[0][j] + (0.5 * (simplex[i][j] - simplex[0][j]));
                        }

                        fval[i] = f(simplex[i]);
                        ct.ThrowIfCancellationRequested();
                    }
                }
            }
        }

        // The simplex is sorted again so that the returned vertex is the best after the last
        // update.
        SortSimplex(simplex, fval);
        return new MinimizeNdResult(false, simplex[0], fval[0], iter);
    }

    /// <summary>
    /// Returns centroid + factor * (centroid - worst): a factor of 1 reflects the worst vertex, and
    /// 2 expands past it.
    /// </summary>
    private static double[] Combine(double[] centroid, double[] worst, double factor)
    {
        var dim = centroid.Length;
        var result = new double[dim];
        for (var i = 0; i < dim; i++)
        {
            result[i] = centroid[i] + (factor * (centroid[i] - worst[i]));
        }

        return result;
    }

    /// <summary>
    /// Returns centroid + factor * (worst - centroid): with 0.5 this is the midpoint between
    /// centroid and worst.
    /// </summary>
    private static double[] ContractToward(double[] centroid, double[] worst, double factor)
    {
        var dim = centroid.Length;
        var result = new double[dim];
        for (var i = 0; i < dim; i++)
        {
            result[i] = centroid[i] + (factor * (worst[i] - centroid[i]));
        }

        return result;
    }

    /// <summary>
    /// Insertion sort by ascending value. It is stable, and each vertex array moves with its value,
    /// so the two arrays stay aligned.
    /// </summary>
    private static void SortSimplex(double[][] simplex, double[] fval)
    {
        for (var i = 1; i < fval.Length; i++)
        {
            var key = fval[i];
            var keySimplex = simplex[i];
            var j = i - 1;
            while (j >= 0 && fval[j] > key)
            {
                fval[j + 1] = fval[j];
                simplex[j + 1] = simplex[j];
                j--;
            }

            fval[j + 1] = key;
            simplex[j + 1] = keySimplex;
        }
    }

    /// <summary>
    /// Returns the largest Euclidean distance from vertex 0, which after sorting is the best
    /// vertex.
    /// </summary>
    private static double SimplexDiameter(double[][] simplex)
    {
        var n = simplex[0].Length;
        var maxDist = 0.0;
        for (var i = 1; i < simplex.Length; i++)
        {
            var dist = 0.0;
            for (var j = 0; j < n; j++)
            {
                var diff = simplex[i][j] - simplex[0][j];
                dist += diff * diff;
            }

            maxDist = Math.Max(maxDist, Math.Sqrt(dist));
        }

        return maxDist;
    }

    private static double VectorNorm(double[] v)
    {
        var sum = 0.0;
        foreach (var x in v)
        {
            sum += x * x;
        }

        return Math.Sqrt(sum);
    }

    private static MinimizeNdResult Bfgs(Func<double[], double> f, double[] x0, double rtol, int maxIter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);

        var n = x0.Length;
        var x = (double[])x0.Clone();
        // The inverse Hessian starts as the identity, so the first direction is plain steepest
        // descent.
        var hInv = Identity(n);

        var grad = Gradient(f, x, ct);
        var iter = 0;

        for (var k = 1; k <= maxIter; k++)
        {
            iter = k;
            ct.ThrowIfCancellationRequested();

            // The test uses the absolute gradient norm against rtol, not a relative one.
            if (VectorNorm(grad) <= rtol)
            {
                return new MinimizeNdResult(true, x, f(x), iter);
            }

            var direction = new double[n];
            for (var i = 0; i < n; i++)
            {
                var acc = 0.0;
                for (var j = 0; j < n; j++)
                {
                    acc += hInv[i][j] * grad[j];
                }

                direction[i] = -acc;
            }

            var f0 = f(x);
            ct.ThrowIfCancellationRequested();
            var gradDot = Dot(grad, direction);

            // Backtracking starts at a unit step and halves it up to 60 times until the Armijo
            // condition with coefficient 1e-4 holds. For example the step goes 1, 0.5, 0.25 and so
            // on.
            var step = 1.0;
            var newX = new double[n];
            const int maxLineSearch = 60;
            var accepted = false;
            for (var ls = 0; ls < maxLineSearch; ls++)
            {
                for (var i = 0; i < n; i++)
                {
                    newX[i] = x[i] + (step * direction[i]);
                }

                var fNew = f(newX);
                ct.ThrowIfCancellationRequested();
                if (fNew <= f0 + (1e-4 * step * gradDot))
                {
                    accepted = true;
                    break;
                }

                step *= 0.5;
            }

            // If no step is accepted, the method stops and reports the current point as
            // unconverged.
            if (!accepted)
            {
                return new MinimizeNdResult(false, x, f0, iter);
            }

            var newGrad = Gradient(f, newX, ct);
            var s = new double[n];
            var y = new double[n];
            for (var i = 0; i < n; i++)
            {
                s[i] = newX[i] - x[i];
                y[i] = newGrad[i] - grad[i];
            }

            var sy = Dot(s, y);
            // The update is skipped unless the curvature s·y is clearly positive, which keeps the
            // inverse Hessian positive definite.
            if (sy > 1e-12)
            {
                UpdateInverseHessian(hInv, s, y, sy, n);
            }

            x = (double[])newX.Clone();
            grad = newGrad;
        }

        return new MinimizeNdResult(false, x, f(x), iter);
    }

    /// <summary>
    /// Applies the BFGS inverse update H += (sy + yᵀHy)/sy² · s sᵀ − (Hy sᵀ + s (Hy)ᵀ)/sy. Using Hy
    /// in both terms relies on H being symmetric, which the identity start and this symmetric
    /// update keep true.
    /// </summary>
    private static void UpdateInverseHessian(double[][] hInv, double[] s, double[] y, double sy, int n)
    {
        var rho = 1.0 / sy;

        var hInvY = new double[n];
        for (var i = 0; i < n; i++)
        {
            var acc = 0.0;
            for (var j = 0; j < n; j++)
            {
                acc += hInv[i][j] * y[j];
            }

            hInvY[i] = acc;
        }

        var yHInvY = Dot(y, hInvY);
        var coefficient = ((sy + yHInvY) * rho * rho);

        for (var i = 0; i < n; i++)
        {
            for (var j = 0; j < n; j++)
            {
                hInv[i][j] += (coefficient * s[i] * s[j]) - (rho * ((hInvY[i] * s[j]) + (s[i] * hInvY[j])));
            }
        }
    }

    private static double[] Gradient(Func<double[], double> f, double[] x, CancellationToken ct)
    {
        var n = x.Length;
        var grad = new double[n];
        for (var i = 0; i < n; i++)
        {
            // The step is the cube root of machine epsilon (about 6.06e-6), scaled by max(1,
            // |x_i|), which balances truncation against rounding for central differences. Each
            // gradient costs 2n evaluations of f.
            var h = Math.Cbrt(2.220446049250313e-16) * Math.Max(1.0, Math.Abs(x[i]));
            var xp = (double[])x.Clone();
            var xm = (double[])x.Clone();
            xp[i] += h;
            xm[i] -= h;
            var fp = f(xp);
            var fm = f(xm);
            grad[i] = (fp - fm) / (2 * h);
            ct.ThrowIfCancellationRequested();
        }

        return grad;
    }

    private static double[][] Identity(int n)
    {
        var m = new double[n][];
        for (var i = 0; i < n; i++)
        {
            m[i] = new double[n];
            m[i][i] = 1.0;
        }

        return m;
    }

    private static double Dot(double[] a, double[] b)
    {
        var sum = 0.0;
        for (var i = 0; i < a.Length; i++)
        {
            sum += a[i] * b[i];
        }

        return sum;
    }
}
