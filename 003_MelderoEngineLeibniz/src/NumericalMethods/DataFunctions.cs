/*
 * Engine entry points for polynomial roots, interpolation, curve fitting, discrete Fourier
 * transforms and linear programming. Each one validates a positional Value argument list and
 * converts the bags into double or Complex arrays. It then hands these to a numeric routine and
 * wraps the outcome in an EngineResult. Bad values and wrong argument kinds become domain errors
 * tagged with the function name, while count or width mismatches become dimension errors. Element
 * positions in messages are one-based.
 */
using System.Numerics;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.NumericalMethods;

internal static class DataFunctions
{
    /// <summary>
    /// Coefficients come highest degree first, with the leading term at a[0], and every root is
    /// returned as a complex value. Constants and zero leading terms are refused before the solver
    /// runs.
    /// </summary>
    public static EngineResult<Value> SolvePoly(IReadOnlyList<Value> args, CancellationToken ct)
    {
        // bad is negative when the argument is not a bag at all; otherwise it is the zero-based
        // index of the offending element, which the message reports one-based.
        if (!NumericalMethodsValues.TryReadRealBag(args[0], out var a, out var bad))
            return Fail("solve_poly", bad < 0 ? "argument must be a Bag of real coefficients" : $"coefficient {bad + 1} is non-numeric");
        if (a.Length < 2) return Fail("solve_poly", "a polynomial needs at least 2 coefficients (degree >= 1)");
        if (Math.Abs(a[0]) == 0.0) return Fail("solve_poly", "leading coefficient must be non-zero (strip leading zeros)");
        return EngineResult<Value>.Ok(NumericalMethodsValues.ComplexBag(PolynomialRoots.Solve(a, ct)));
    }

    public static EngineResult<Value> Interp(IReadOnlyList<Value> args, CancellationToken ct)
    {
        // The fourth argument is optional; without it, interp uses the natural cubic spline.
        var method = InterpolationMethod.CubicSpline;
        if (args.Count == 4 && !TryParseInterpolationMethod(args[3], out method))
            return Fail("interp", "unknown interpolation method (valid: CubicSpline, Akima, MonotoneCubic)");
        return InterpCore("interp", args, method, ct);
    }

    /// <summary>The spline_* family kin: always a cubic spline of the named flavour.</summary>
    public static EngineResult<Value> SplineNatural(IReadOnlyList<Value> args, CancellationToken ct) =>
        InterpCore("spline_natural", args, InterpolationMethod.CubicSpline, ct);

    public static EngineResult<Value> SplineAkima(IReadOnlyList<Value> args, CancellationToken ct) =>
        InterpCore("spline_akima", args, InterpolationMethod.Akima, ct);

    public static EngineResult<Value> SplineMonotone(IReadOnlyList<Value> args, CancellationToken ct) =>
        InterpCore("spline_monotone", args, InterpolationMethod.MonotoneCubic, ct);

    /// <summary>
    /// Shared path for interp and the spline_* functions. The argument order is xs, ys, query. It
    /// checks sizes, ordering and range, then builds the chosen spline and evaluates it once at the
    /// query.
    /// </summary>
    private static EngineResult<Value> InterpCore(string fn, IReadOnlyList<Value> args,
        InterpolationMethod method, CancellationToken ct)
    {
        if (!NumericalMethodsValues.TryReadRealBag(args[0], out var xs, out var i))
            return Fail(fn, i < 0 ? "xs must be a Bag of reals" : $"xs[{i + 1}] is non-numeric");
        if (!NumericalMethodsValues.TryReadRealBag(args[1], out var ys, out var j))
            return Fail(fn, j < 0 ? "ys must be a Bag of reals" : $"ys[{j + 1}] is non-numeric");
        if (xs.Length != ys.Length)
            return EngineResult<Value>.Fail(NumericalMethodsErrors.Dimension($"{fn}: xs has {xs.Length} points, ys has {ys.Length}"));
        int needed = method == InterpolationMethod.CubicSpline ? 3 : 2;   // Natural: >=3; Akima/Monotone: >=2
        if (xs.Length < needed)
            return Fail(fn, $"need at least {needed} points for the {method} interpolant");
        // A strict increase keeps every interval width positive, which the spline builders divide
        // by.
        for (int k = 1; k < xs.Length; k++)
            if (xs[k] <= xs[k - 1]) return Fail(fn, "xs must be strictly increasing (no duplicate or out-of-order knots)");
        if (!NumericValues.IsRealScalar(args[2])) return Fail(fn, "query x must be a real scalar");
        double q = NumericValues.ToDouble(args[2]);
        // Queries outside the knots are refused, so the end-cubic extension in Evaluate is never
        // reached from here.
        if (q < xs[0] || q > xs[^1])
            return Fail(fn, $"query {q} is outside the knot range [{xs[0]}, {xs[^1]}]");
        // Last cancellation point: building and evaluating the spline take no token, so once
        // started they run to completion.
        ct.ThrowIfCancellationRequested();
        var spline = method switch
        {
            InterpolationMethod.Akima => CubicSpline.AkimaSpline(xs, ys),
            InterpolationMethod.MonotoneCubic => CubicSpline.MonotoneSpline(xs, ys),
            _ => CubicSpline.NaturalSpline(xs, ys),
        };
        return NumericalMethodsValues.Scalar(spline.Evaluate(q), $"{fn}({q})");
    }

    /// <summary>
    /// Returns the intercept, the slope and R², in that order.
    /// </summary>
    public static EngineResult<Value> FitLinear(IReadOnlyList<Value> args, CancellationToken ct)
    {
        if (!ReadXy("fit_linear", args, out var xs, out var ys, out var err)) return EngineResult<Value>.Fail(err!);
        if (xs.Length < 2) return Fail("fit_linear", "need at least 2 data points");
        // Zero variance means every x is equal, so no unique line fits the data.
        if (Variance(xs) == 0.0) return Fail("fit_linear", "xs has zero variance (all x equal)");
        var fit = CurveFitting.FitLinear(xs, ys, 1e10, ct);
        return EngineResult<Value>.Ok(NumericalMethodsValues.ResultBag(
            Value.Decimal((decimal)fit.Coefficients[0]),   // intercept
            Value.Decimal((decimal)fit.Coefficients[1]),   // slope
            Value.Decimal((decimal)fit.RSquared)));        // R²
    }

    public static EngineResult<Value> FitPolynomial(IReadOnlyList<Value> args, CancellationToken ct)
    {
        if (!ReadXy("fit_polynomial", args, out var xs, out var ys, out var err)) return EngineResult<Value>.Fail(err!);
        // The degree must be a whole number of at least 1 and below the point count, so there are
        // at least as many points as the deg + 1 coefficients.
        if (!NumericValues.TryToInteger(args[2], out var degBig) || degBig < 1)
            return Fail("fit_polynomial", "degree must be a positive integer");
        int deg = (int)degBig;
        if (deg >= xs.Length) return Fail("fit_polynomial", $"degree ({deg}) must be less than the number of data points ({xs.Length}); use interpolation for an exact fit");
        var fit = CurveFitting.FitPolynomial(xs, ys, deg, 1e10, ct);
        return EngineResult<Value>.Ok(NumericalMethodsValues.ResultBag(
            NumericalMethodsValues.RealBag(fit.Coefficients),   // ascending
            Value.Decimal((decimal)fit.RSquared)));
    }

    public static EngineResult<Value> Fft(IReadOnlyList<Value> args, CancellationToken ct) =>
        TransformBody("fft", args, s => Spectral.Fft(s, ct));

    public static EngineResult<Value> Ifft(IReadOnlyList<Value> args, CancellationToken ct) =>
        TransformBody("ifft", args, s => Spectral.Ifft(s, ct));

    public static EngineResult<Value> Dft(IReadOnlyList<Value> args, CancellationToken ct) =>
        TransformBody("dft", args, s => Spectral.Dft(s, ct));

    /// <summary>
    /// Shared by fft, ifft and dft. Real or complex elements are converted, in order, into a
    /// Complex array, and the supplied transform's output is returned as a complex bag.
    /// </summary>
    private static EngineResult<Value> TransformBody(string fn, IReadOnlyList<Value> args,
        Func<Complex[], Complex[]> transform)
    {
        if (args[0].Kind != ValueKind.Bag) return Fail(fn, "argument must be a Bag of numerics");
        var seq = args[0].AsBag;
        if (seq.Count == 0) return Fail(fn, "input must be non-empty");
        var samples = new Complex[seq.Count];
        for (int i = 0; i < seq.Count; i++)
        {
            if (!NumericValues.IsNumericScalar(seq[i])) return Fail(fn, $"element {i + 1} is non-numeric");
            samples[i] = NumericValues.ToComplex(seq[i]);
        }
        return EngineResult<Value>.Ok(NumericalMethodsValues.ComplexBag(transform(samples)));
    }

    /// <summary>
    /// Takes c, A_ub and b_ub, optionally followed by A_eq and b_eq. Four arguments are refused,
    /// because the equality matrix and its right side must come together.
    /// </summary>
    public static EngineResult<Value> LpSimplex(IReadOnlyList<Value> args, CancellationToken ct)
    {
        if (!NumericalMethodsValues.TryReadRealBag(args[0], out var c, out var bad))
            return Fail("lp_simplex", bad < 0 ? "c must be a Bag of reals" : $"c[{bad + 1}] is non-numeric");
        // ragged separates rows of different lengths, reported as a dimension error, from a
        // non-bag or non-numeric input, reported as a domain error.
        if (!NumericalMethodsValues.TryReadRealMatrix(args[1], out var aUb, out var ragged))
            return ragged ? EngineResult<Value>.Fail(NumericalMethodsErrors.Dimension("lp_simplex: A_ub rows have unequal length"))
                          : Fail("lp_simplex", "A_ub must be a Bag of equal-length real rows");
        if (!NumericalMethodsValues.TryReadRealBag(args[2], out var bUb, out var bad2))
            return Fail("lp_simplex", bad2 < 0 ? "b_ub must be a Bag of reals" : $"b_ub[{bad2 + 1}] is non-numeric");

        if (args.Count == 4)
            return EngineResult<Value>.Fail(NumericalMethodsErrors.Dimension("lp_simplex: equality constraints require both A_eq and b_eq (got 4 arguments)"));
        // Empty equality defaults let the later size checks pass trivially when only inequalities
        // are given.
        double[][] aEq = Array.Empty<double[]>();
        double[] bEq = Array.Empty<double>();
        if (args.Count == 5)
        {
            if (!NumericalMethodsValues.TryReadRealMatrix(args[3], out aEq, out var ragE))
                return ragE ? EngineResult<Value>.Fail(NumericalMethodsErrors.Dimension("lp_simplex: A_eq rows have unequal length"))
                            : Fail("lp_simplex", "A_eq must be a Bag of equal-length real rows");
            if (!NumericalMethodsValues.TryReadRealBag(args[4], out bEq, out var bad5))
                return Fail("lp_simplex", bad5 < 0 ? "b_eq must be a Bag of reals" : $"b_eq[{bad5 + 1}] is non-numeric");
        }

        // The variable count comes from c. Every constraint row must have that width, and each
        // matrix needs one right-hand value per row.
        int numVars = c.Length;
        if (aUb.Length != bUb.Length) return EngineResult<Value>.Fail(NumericalMethodsErrors.Dimension($"lp_simplex: A_ub has {aUb.Length} rows but b_ub has {bUb.Length} entries"));
        foreach (var row in aUb) if (row.Length != numVars) return EngineResult<Value>.Fail(NumericalMethodsErrors.Dimension($"lp_simplex: A_ub row width {row.Length} != number of variables {numVars}"));
        if (aEq.Length != bEq.Length) return EngineResult<Value>.Fail(NumericalMethodsErrors.Dimension($"lp_simplex: A_eq has {aEq.Length} rows but b_eq has {bEq.Length} entries"));
        foreach (var row in aEq) if (row.Length != numVars) return EngineResult<Value>.Fail(NumericalMethodsErrors.Dimension($"lp_simplex: A_eq row width {row.Length} != number of variables {numVars}"));

        var res = LinearProgramming.Solve(c, aUb, bUb, aEq, bEq, ct);
        // Optimal returns the objective value and then the solution vector. Infeasible has its own
        // message, and any other status is reported as unbounded.
        switch (res.Status)
        {
            case LpStatus.Optimal:
                return EngineResult<Value>.Ok(NumericalMethodsValues.ResultBag(
                    Value.Decimal((decimal)res.OptimalValue),
                    NumericalMethodsValues.RealBag(res.Solution)));
            case LpStatus.Infeasible:
                return EngineResult<Value>.Fail(NumericalMethodsErrors.InfeasibleOrUnboundedLp("infeasible"));
            default:
                return EngineResult<Value>.Fail(NumericalMethodsErrors.InfeasibleOrUnboundedLp("unbounded"));
        }
    }

    /// <summary>Read the shared xs/ys bag shape; false + error so the caller returns the fallible envelope verbatim.</summary>
    private static bool ReadXy(string fn, IReadOnlyList<Value> args, out double[] xs, out double[] ys, out EngineError? err)
    {
        // Preset so that every out parameter is assigned on each early return.
        xs = Array.Empty<double>(); ys = Array.Empty<double>(); err = null;
        if (!NumericalMethodsValues.TryReadRealBag(args[0], out xs, out var bad))
        { err = NumericalMethodsErrors.Domain(fn, bad < 0 ? "xs must be a Bag of reals" : $"xs[{bad + 1}] is non-numeric"); return false; }
        if (!NumericalMethodsValues.TryReadRealBag(args[1], out ys, out var bad2))
        { err = NumericalMethodsErrors.Domain(fn, bad2 < 0 ? "ys must be a Bag of reals" : $"ys[{bad2 + 1}] is non-numeric"); return false; }
        if (xs.Length != ys.Length)
        { err = NumericalMethodsErrors.Dimension($"{fn}: xs has {xs.Length} points, ys has {ys.Length}"); return false; }
        return true;
    }

    /// <summary>
    /// Population variance, dividing by n; callers only compare it with zero, so the choice of
    /// divisor does not change their outcome.
    /// </summary>
    private static double Variance(double[] v)
    {
        double mean = 0; foreach (var x in v) mean += x; mean /= v.Length;
        double s = 0; foreach (var x in v) { double d = x - mean; s += d * d; }
        return s / v.Length;
    }

    /// <summary>
    /// Names must match exactly, case included. method still holds CubicSpline when parsing fails.
    /// </summary>
    private static bool TryParseInterpolationMethod(Value v, out InterpolationMethod method)
    {
        method = InterpolationMethod.CubicSpline;
        if (v.Kind != ValueKind.Text) return false;
        switch (v.AsText)
        {
            case "CubicSpline": method = InterpolationMethod.CubicSpline; return true;
            case "Akima": method = InterpolationMethod.Akima; return true;
            case "MonotoneCubic": method = InterpolationMethod.MonotoneCubic; return true;
            default: return false;
        }
    }

    /// <summary>
    /// Domain error tagged with the function name; size mismatches are built separately as
    /// dimension errors.
    /// </summary>
    private static EngineResult<Value> Fail(string fn, string input)
        => EngineResult<Value>.Fail(NumericalMethodsErrors.Domain(fn, input));
}
