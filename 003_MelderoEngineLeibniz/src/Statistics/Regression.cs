/*
 * Fits regression models to paired numeric Bags (x, y) and evaluates a fitted model at a new x.
 * Every public fit first goes through ReadPair, which checks that the two Bags have equal length
 * and enough points. The fit then uses one of three routes: the closed-form least-squares line in
 * LinearFit (applied to raw or log/reciprocal-transformed data), the LeastSquares solver for
 * polynomials, or NonlinearFit for the sine and logistic models. Each fit returns a Bag whose
 * leading entries are the model coefficients and whose last entry is a text tag. Predict reads
 * that tag, recovers the coefficients through ReadCoefficients and applies the matching formula,
 * so the order in which each fit writes its Bag must stay in step with Predict.
 */
namespace Meldero.Engine.Leibniz.Statistics;

using System.Linq;

/// <summary>Regression functions: linear (CASL ordering),
/// the Tukey three-group median fit, the polynomial family and transcendental linearizations, the
/// general nonlinear Levenberg–Marquardt fit, and <c>predict</c>. Each fit returns a model Bag
/// whose tail carries a model tag so <c>predict</c> can evaluate it; transforms report r² (and MSE,
/// except inv) on the original scale.</summary>
internal static class Regression
{
    /// <summary>
    /// Each tag is written as the last element of a result Bag and matched by the switch in
    /// Predict; renaming one makes Bags that carry the old text fail there with "unknown model
    /// tag".
    /// </summary>
    private const string TagLinAb = "lin_ab";   // y = A x + B  (CASL order)
    private const string TagLinBa = "lin_ba";   // y = B + A x  (reversed)
    private const string TagMed = "med";
    private const string TagQuad = "quad";
    private const string TagCubic = "cubic";
    private const string TagQuartic = "quartic";
    private const string TagLog = "log";
    private const string TagExp = "exp";
    private const string TagAbx = "abx";
    private const string TagPower = "power";
    private const string TagInv = "inv";
    private const string TagSin = "sin";
    private const string TagLogistic = "logistic";

    /// <summary>
    /// The Bag holds a = slope first and b = intercept second, which is the order Predict's lin_ab
    /// case reads as c[0]·x + c[1].
    /// </summary>
    public static EngineResult<Value> LinAb(IReadOnlyList<Value> args)
    {
        // y = A x + B, reported in the CASL order `(a, b, r, r2, mse)`
        return !ReadPair(args, "reg_lin_ab", 2, out var x, out var y, out var error)
            ? EngineResult<Value>.Fail(error!)
            : !LinearFit(x, y, out var slope, out var intercept, out error, "reg_lin_ab")
            ? EngineResult<Value>.Fail(error!)
            : LinearResult(slope, intercept, x, y, [.. x.Select(v => slope * v + intercept)], TagLinAb);
    }

    public static EngineResult<Value> LinBa(IReadOnlyList<Value> args)
    {
        // y = B + A x, reported in the reversed order `(b, a, r, r2, mse)` (CASL parity)
        if (!ReadPair(args, "reg_lin_ba", 2, out var x, out var y, out var error)
            || !LinearFit(x, y, out var slope, out var intercept, out error, "reg_lin_ba"))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // The Bag is built with intercept first, so Predict's lin_ba case reads c[0] + c[1]·x; the
        // fitted line is identical to LinAb, and only the order of the output differs.
        double[] pred = [.. x.Select(v => intercept + slope * v)];
        return Build(TagLinBa, intercept, slope, Correlation(x, y), LeastSquares.RSquared(y, pred), LeastSquares.Mse(y, pred));
    }

    /// <summary>Tukey three-group median regression y = b + a·x: order by x, take the outer-third
    /// medians, slope = (yᵣ − yₗ)/(xᵣ − xₗ), intercept = the median of (y − slope·x) (CASL).</summary>
    public static EngineResult<Value> Med(IReadOnlyList<Value> args)
    {
        // the three-group rule needs n ≥ 3
        if (!ReadPair(args, "reg_med", 3, out double[] x, out double[] y, out EngineError? error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // The x values are sorted through an index permutation so that each y stays paired with
        // its x. Example: x = {3, 1, 2} gives order = {1, 2, 0}.
        int n = x.Length;
        int[] order = Enumerable.Range(0, n).ToArray();
        Array.Sort(order, (i, j) => x[i].CompareTo(x[j]));
        double[] xs = [.. order.Select(i => x[i])];
        double[] ys = [.. order.Select(i => y[i])];
        // The outer groups each hold n / 3 points, and any remainder goes to the unused middle
        // group. Example: n = 7 gives g = 2, so the left group is indices 0–1, the right group is
        // 5–6, and 2–4 are ignored; n = 3 gives groups of one point each.
        int g = n / 3;
        int lowerFrom = g;          // outer-left indices [0, g)
        int upperFrom = n - g;      // outer-right indices [n − g, n)
        double medXLeft = Descriptive.MedianOf(xs[..lowerFrom]);
        double medYLeft = Descriptive.MedianOf(ys[..lowerFrom]);
        double medXRight = Descriptive.MedianOf(xs[upperFrom..]);
        double medYRight = Descriptive.MedianOf(ys[upperFrom..]);

        // This happens when the outer groups share the same median x, for example when many x
        // values are tied; the slope would then divide by zero.
        if (medXRight == medXLeft)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("reg_med", "outer group medians have equal x (vertical line)"));
        }

        double slope = (medYRight - medYLeft) / (medXRight - medXLeft);
        double[] residuals = new double[n];
        // The residuals use the original, unsorted arrays; the median of y − slope·x does not
        // depend on point order, so no reordering is needed.
        for (int i = 0; i < n; i++)
        {
            residuals[i] = y[i] - slope * x[i];
        }

        double intercept = Descriptive.MedianOf(residuals);
        // The Bag holds only the slope, the intercept and the tag, with no r, r² or MSE; Predict's
        // med case reads c[0]·x + c[1].
        return EngineResult<Value>.Ok(Value.Bag(
        [
            StatisticsValues.Real(slope),
            StatisticsValues.Real(intercept),
            Value.Text(TagMed),
        ]));
    }

    public static EngineResult<Value> Quad(IReadOnlyList<Value> args) =>
        Polynomial(args, "reg_quad", 2, TagQuad);

    public static EngineResult<Value> Cubic(IReadOnlyList<Value> args) =>
        Polynomial(args, "reg_cubic", 3, TagCubic);

    public static EngineResult<Value> Quartic(IReadOnlyList<Value> args) =>
        Polynomial(args, "reg_quartic", 4, TagQuartic);

    /// <summary>y = a + b·ln(x): linearize on ln x (CASL).</summary>
    public static EngineResult<Value> Log(IReadOnlyList<Value> args)
    {
        if (!ReadPair(args, "reg_log", 2, out double[] x, out double[] y, out EngineError? error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Math.Log is only real for positive x, so non-positive x is rejected before the transform
        // instead of producing NaN or −∞.
        if (x.Any(v => v <= 0))
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("reg_log", "every x must be > 0"));
        }

        double[] lnX = [.. x.Select(v => Math.Log(v))];

        // The fit regresses y on ln x, so the slope becomes b and the intercept becomes a.
        if (!LinearFit(lnX, y, out double b, out double a, out error, "reg_log"))
        {
            return EngineResult<Value>.Fail(error!);
        }

        double[] pred = [.. x.Select(v => a + b * Math.Log(v))];
        // The reported r is the correlation on the linearized (ln x, y) data, while r² and MSE
        // compare the back-computed predictions with the raw y, so r² need not equal r squared.
        return Build(TagLog, a, b, Correlation(lnX, y), LeastSquares.RSquared(y, pred), LeastSquares.Mse(y, pred));
    }

    /// <summary>y = a·exp(b·x): fit ln y on x, then report on the original scale (CASL).</summary>
    public static EngineResult<Value> Exp(IReadOnlyList<Value> args)
    {
        if (!ReadPair(args, "reg_exp", 2, out double[] x, out double[] y, out EngineError? error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (y.Any(v => v <= 0))
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("reg_exp", "every y must be > 0"));
        }

        double[] lnY = [.. y.Select(v => Math.Log(v))];

        // The slope of ln y on x is b directly, and the intercept is ln a. Example: y = 2·e^(0.5x)
        // gives slope 0.5 and intercept ln 2 ≈ 0.693, so a = 2.
        if (!LinearFit(x, lnY, out double b, out double lnA, out error, "reg_exp"))
        {
            return EngineResult<Value>.Fail(error!);
        }

        double a = Math.Exp(lnA);
        double[] pred = [.. x.Select(v => a * Math.Exp(b * v))];
        // As with the other transforms, r is measured on the (x, ln y) scale, while r² and MSE are
        // measured on the original y scale.
        return Build(TagExp, a, b, Correlation(x, lnY), LeastSquares.RSquared(y, pred), LeastSquares.Mse(y, pred));
    }

    /// <summary>y = a·bˣ: fit ln y on x, then a = exp(intercept), b = exp(slope) (CASL).</summary>
    public static EngineResult<Value> Abx(IReadOnlyList<Value> args)
    {
        if (!ReadPair(args, "reg_abx", 2, out double[] x, out double[] y, out EngineError? error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (y.Any(v => v <= 0))
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("reg_abx", "every y must be > 0"));
        }

        double[] lnY = [.. y.Select(v => Math.Log(v))];

        // ln y = ln a + x·ln b, so both fitted values are logarithms. Example: a slope of ln 2 ≈
        // 0.693 gives b = 2.
        if (!LinearFit(x, lnY, out double lnB, out double lnA, out error, "reg_abx"))
        {
            return EngineResult<Value>.Fail(error!);
        }

        double a = Math.Exp(lnA);
        double b = Math.Exp(lnB);
        double[] pred = [.. x.Select(v => a * Math.Pow(b, v))];
        return Build(TagAbx, a, b, Correlation(x, lnY), LeastSquares.RSquared(y, pred), LeastSquares.Mse(y, pred));
    }

    /// <summary>y = a·xᵇ: linearize on (ln x, ln y), a = exp(intercept), b = slope (CASL).</summary>
    public static EngineResult<Value> Power(IReadOnlyList<Value> args)
    {
        if (!ReadPair(args, "reg_power", 2, out double[] x, out double[] y, out EngineError? error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Both logarithms are taken, so a single non-positive x or y rules out the whole fit.
        if (x.Any(v => v <= 0) || y.Any(v => v <= 0))
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("reg_power", "every x and y must be > 0"));
        }

        double[] lnX = [.. x.Select(v => Math.Log(v))];
        double[] lnY = [.. y.Select(v => Math.Log(v))];

        // ln y = ln a + b·ln x, so the slope is b itself and only the intercept needs
        // exponentiating.
        if (!LinearFit(lnX, lnY, out double b, out double lnA, out error, "reg_power"))
        {
            return EngineResult<Value>.Fail(error!);
        }

        double a = Math.Exp(lnA);
        double[] pred = [.. x.Select(v => a * Math.Pow(v, b))];
        return Build(TagPower, a, b, Correlation(lnX, lnY), LeastSquares.RSquared(y, pred), LeastSquares.Mse(y, pred));
    }

    /// <summary>y = a + b/x: linearize on 1/x; r is the Pearson r of (1/x, y) (CASL).</summary>
    public static EngineResult<Value> Inv(IReadOnlyList<Value> args)
    {
        // The Bag ends after a, b, r and r² (no MSE), and r uses the transformed (1/x, y) pairs
        // while r² uses predictions a + b/x against the raw y.
        return !ReadPair(args, "reg_inv", 2, out double[] x, out double[] y, out EngineError? error)
            ? EngineResult<Value>.Fail(error!)
            : x.Any(v => v == 0) ? EngineResult<Value>.Fail(StatisticsErrors.Domain("reg_inv", "every x must be non-zero"))
            : LinearFit(x.Select(v => 1.0 / v).ToArray(), y, out double b, out double a, out error, "reg_inv") is false
            ? EngineResult<Value>.Fail(error!)
            : EngineResult<Value>.Ok(Value.Bag(
            [
                StatisticsValues.Real(a),
                StatisticsValues.Real(b),
                StatisticsValues.Real(Correlation([.. x.Select(v => 1.0 / v)], y)),
                StatisticsValues.Real(LeastSquares.RSquared(y, [.. x.Select(v => a + b / v)])),
                Value.Text(TagInv),
            ]));
    }

    /// <summary>y = a1·sin(2πx/period + phase) + dc, via Levenberg–Marquardt with CASL's starting
    /// guess: a1 from the y range, period from the x range, phase 0, dc at the y midpoint.</summary>
    public static EngineResult<Value> Sin(IReadOnlyList<Value> args)
    {
        if (!ReadPair(args, "reg_sin", 4, out double[] x, out double[] y, out EngineError? error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Starting guess: the amplitude is half the y range, and the phase is 0. The offset sits
        // at the y midpoint. The x multiplier p[1] starts at 2π / (x range), so one full cycle
        // spans the observed x. Example: x from 0 to 10 gives p[1] ≈ 0.628. A zero x range or flat
        // y falls back to 1.0, so the solver never starts from a zero parameter.
        double yMax = y.Max();
        double yMin = y.Min();
        double amp = 0.5 * (yMax - yMin);
        double xRange = x.Max() - x.Min();
        double period = xRange > 0 ? 2.0 * Math.PI / xRange : 1.0;
        double[] start = [amp == 0 ? 1.0 : amp, period, 0.0, 0.5 * (yMax + yMin)];

        // The model lambda is p[0]·sin(p[1]·x + p[2]) + p[3], and the Bag stores the parameters in
        // that index order, which Predict's sin case reuses.
        if (!NonlinearFit.Fit(x, y, start, (p, xi) =>
            p[0] * Math.Sin((p[1] * xi) + p[2]) + p[3], out double[] fit, out int iterations))
        {
            // The convergence error records how many iterations NonlinearFit reports it ran.
            return EngineResult<Value>.Fail(StatisticsErrors.Convergence("reg_sin Levenberg-Marquardt", iterations));
        }

        return EngineResult<Value>.Ok(Value.Bag(
        [
            StatisticsValues.Real(fit[0]),
            StatisticsValues.Real(fit[1]),
            StatisticsValues.Real(fit[2]),
            StatisticsValues.Real(fit[3]),
            StatisticsValues.Real(LeastSquares.Mse(y, [.. x.Select(v => fit[0] * Math.Sin(fit[1] * v + fit[2]) + fit[3])])),
            Value.Text(TagSin),
        ]));
    }

    /// <summary>y = c / (1 + a·e^(−b·x)): Levenberg–Marquardt from CASL's start (a = b = 1, c = 1.05·max y).</summary>
    public static EngineResult<Value> Logistic(IReadOnlyList<Value> args)
    {
        if (!ReadPair(args, "reg_logistic", 3, out double[] x, out double[] y, out EngineError? error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // The capacity c starts 5% above the largest y, so the curve can approach the data from
        // below. Example: max y = 20 gives 21. When max y ≤ 0, a start of 1.0 is used instead of a
        // zero or negative ceiling.
        double capacity = y.Max() * 1.05;
        capacity = capacity <= 0 ? 1.0 : capacity;
        double[] start = [1.0, 1.0, capacity];

        // The parameters are ordered (a, b, c) in the lambda, and the Bag stores them in that same
        // order. Predict's logistic case depends on this order.
        if (!NonlinearFit.Fit(x, y, start, (p, xi) =>
            p[2] / (1 + p[0] * Math.Exp(-p[1] * xi)), out double[] fit, out int iterations))
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Convergence("reg_logistic Levenberg-Marquardt", iterations));
        }

        return EngineResult<Value>.Ok(Value.Bag(
        [
            StatisticsValues.Real(fit[0]),
            StatisticsValues.Real(fit[1]),
            StatisticsValues.Real(fit[2]),
            StatisticsValues.Real(LeastSquares.Mse(y, [.. x.Select(v => fit[2] / (1 + fit[0] * Math.Exp(-fit[1] * v)))])),
            Value.Text(TagLogistic),
        ]));
    }

    /// <summary>predict(result, x) — evaluate a regression result Bag at x using the model tag.</summary>
    public static EngineResult<Value> Predict(IReadOnlyList<Value> args)
    {
        // args[0] and args[1] are indexed directly, so this assumes the caller passes two
        // arguments.
        if (args[0].Kind != ValueKind.Bag)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("predict", "first argument must be a regression result Bag"));
        }

        IReadOnlyList<Value> result = args[0].AsBag;

        // A result Bag must end in a text tag. An empty Bag or one ending in a number is rejected
        // before any coefficient is read.
        if (result.Count == 0 || result[^1].Kind != ValueKind.Text)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("predict", "result Bag has no model tag"));
        }

        if (!StatisticsValues.TryReadScalar(args[1], "predict", "x", out double x, out EngineError? error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        string tag = result[^1].AsText;
        // For polynomial tags, ReadCoefficients returns the constant term first, which is why the
        // quad, cubic and quartic formulas below start with c[0].
        double[] c = ReadCoefficients(result);
        double y;

        switch (tag)
        {
            case TagLinAb:
                y = c[0] * x + c[1];
                break;
            case TagLinBa:
                y = c[0] + c[1] * x;
                break;
            case TagMed:
                y = c[0] * x + c[1];
                break;
            case TagQuad:
                y = c[0] + c[1] * x + c[2] * x * x;
                break;
            case TagCubic:
                y = c[0] + c[1] * x + c[2] * x * x + c[3] * x * x * x;
                break;
            case TagQuartic:
                y = c[0] + c[1] * x + c[2] * Pow(x, 2) + c[3] * Pow(x, 3) + c[4] * Pow(x, 4);
                break;
            case TagLog:
                // Log, power and inverse models repeat the domain checks of their fits. Without
                // them, Math.Log or the division would return NaN or ±∞ instead of an error.
                if (x <= 0)
                {
                    return EngineResult<Value>.Fail(StatisticsErrors.Domain("predict", "x must be > 0 for a log model"));
                }

                y = c[0] + c[1] * Math.Log(x);
                break;
            case TagExp:
                y = c[0] * Math.Exp(c[1] * x);
                break;
            case TagAbx:
                y = c[0] * Math.Pow(c[1], x);
                break;
            case TagPower:
                if (x <= 0)
                {
                    return EngineResult<Value>.Fail(StatisticsErrors.Domain("predict", "x must be > 0 for a power model"));
                }

                y = c[0] * Math.Pow(x, c[1]);
                break;
            case TagInv:
                if (x == 0)
                {
                    return EngineResult<Value>.Fail(StatisticsErrors.Domain("predict", "x must be non-zero for an inverse model"));
                }

                y = c[0] + c[1] / x;
                break;
            case TagSin:
                y = c[0] * Math.Sin(c[1] * x + c[2]) + c[3];
                break;
            case TagLogistic:
                y = c[2] / (1 + c[0] * Math.Exp(-c[1] * x));
                break;
            // Any other text in the last slot, including a tag from outside this class, ends up
            // here.
            default:
                return EngineResult<Value>.Fail(StatisticsErrors.Domain("predict", $"unknown model tag '{tag}'"));
        }

        return StatisticsValues.Scalar(y, "predict");
    }

    private static double Pow(double v, int p) => Math.Pow(v, p);

    /// <summary>Least-squares polynomial of the given degree; coefficients stored highest-degree
    /// first (c_n ... c_0) with a residual r², MSE, and the model tag.</summary>
    private static EngineResult<Value> Polynomial(IReadOnlyList<Value> args, string name, int degree, string tag)
    {
        // A degree-d polynomial needs at least d + 1 points to determine its d + 1 coefficients.
        // Example: quad requires 3.
        if (!ReadPair(args, name, degree + 1, out double[] x, out double[] y, out EngineError? error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        double[] c;

        // The prediction loop below treats c[p] as the coefficient of x^p, so the solved vector is
        // in ascending-power order.
        if (!LeastSquares.TrySolve(LeastSquares.PolynomialDesign(x, degree), y, out c))
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain(name, "design matrix is singular (collinear or insufficient distinct x)"));
        }

        double[] pred = new double[x.Length];

        for (int i = 0; i < x.Length; i++)
        {
            // term holds x^p as p increases, so no power function is needed. Example: for degree 2
            // and x = 3, the terms are 1, 3 and 9.
            double term = 1.0, sum = 0.0;

            for (int p = 0; p <= degree; p++)
            {
                sum += c[p] * term;
                term *= x[i];
            }

            pred[i] = sum;
        }

        double r2 = LeastSquares.RSquared(y, pred);
        double mse = LeastSquares.Mse(y, pred);
        // The capacity is degree + 1 coefficients plus the r², MSE and tag entries.
        var items = new List<Value>(degree + 4);

        // The coefficients are written highest degree first (c_d … c_0); ReadCoefficients reverses
        // them back.
        for (int i = degree; i >= 0; i--)
        {
            items.Add(StatisticsValues.Real(c[i]));
        }

        items.Add(StatisticsValues.Real(r2));
        items.Add(StatisticsValues.Real(mse));
        items.Add(Value.Text(tag));
        return EngineResult<Value>.Ok(Value.Bag(items));
    }

    /// <summary>Reads a model result Bag's numeric entries up to the model tag; polynomial coefficients
    /// are returned in natural order (c_0 first).</summary>
    private static double[] ReadCoefficients(IReadOnlyList<Value> bag)
    {
        // The loop collects every Decimal-kind entry until the first text entry and skips other
        // kinds. For non-polynomial Bags the trailing r, r² and MSE are also collected, but
        // Predict indexes only the leading coefficients.
        var all = new List<double>();

        foreach (Value e in bag)
        {
            if (e.Kind == ValueKind.Decimal)
            {
                all.Add((double)e.AsDecimal);
            }
            else if (e.Kind == ValueKind.Text)
            {
                break;
            }
        }

        // Predict has already checked that the last entry is text before calling this method.
        string tag = bag[^1].AsText;

        // For polynomials, only the first degree + 1 numbers are coefficients, which leaves r² and
        // MSE out. Reversing them restores c_0 first. Example: a quad Bag (c2, c1, c0, r², mse)
        // gives {c0, c1, c2}.
        return tag is TagQuad or TagCubic or TagQuartic
            ? [.. all.Take(tag == TagQuad ? 3 : tag == TagCubic ? 4 : 5).Reverse()]   // polynomial: natural order
            : [.. all];
    }

    /// <summary>Simple least-squares line; fails on a degenerate (constant) x rather than dividing by zero.</summary>
    private static bool LinearFit(double[] x, double[] y, out double slope, out double intercept, out EngineError? error, string function)
    {
        // This is the closed-form least squares fit: slope = Sxy / Sxx and intercept = ȳ −
        // slope·x̄. Example: x = {1, 2, 3} and y = {2, 4, 6} give Sxx = 2 and Sxy = 4, so the
        // slope is 2 and the intercept is 0.
        double mx = Descriptive.MeanOf(x);
        double my = Descriptive.MeanOf(y);
        double sxx = 0, sxy = 0;

        for (int i = 0; i < x.Length; i++)
        {
            double dx = x[i] - mx;
            sxx += dx * dx;
            sxy += dx * (y[i] - my);
        }

        // Sxx is zero only when every x equals the mean. On that path the out values are zeroed
        // and an error is returned, so callers must check the result before using them.
        if (sxx == 0)
        {
            slope = intercept = 0;
            error = StatisticsErrors.Domain(function, "all x are equal (cannot fit a line)");
            return false;
        }

        slope = sxy / sxx;
        intercept = my - slope * mx;
        error = null;
        return true;
    }

    private static double Correlation(double[] x, double[] y)
    {
        double mx = Descriptive.MeanOf(x);
        double my = Descriptive.MeanOf(y);
        double sxy = 0, sxx = 0, syy = 0;

        for (int i = 0; i < x.Length; i++)
        {
            double dx = x[i] - mx, dy = y[i] - my;
            sxy += dx * dy;
            sxx += dx * dx;
            syy += dy * dy;
        }

        // This is Pearson's r. If either variable is constant, the result is defined as 0 instead
        // of dividing by zero.
        return sxx != 0 && syy != 0 ? sxy / Math.Sqrt(sxx * syy) : 0.0;
    }

    private static EngineResult<Value> LinearResult(double a, double b, double[] x, double[] y, double[] pred, string tag)
    {
        double r = Correlation(x, y);
        return Build(tag, a, b, r, LeastSquares.RSquared(y, pred), LeastSquares.Mse(y, pred));
    }

    private static EngineResult<Value> Build(string tag, double a, double b, double r, double r2, double mse)
    {
        return EngineResult<Value>.Ok(Value.Bag(
        [
            StatisticsValues.Real(a),
            StatisticsValues.Real(b),
            StatisticsValues.Real(r),
            StatisticsValues.Real(r2),
            StatisticsValues.Real(mse),
            Value.Text(tag),
        ]));
    }

    /// <summary>Reads two paired numeric bags as (x, y) of the same length ≥ <paramref name="minN"/>.</summary>
    private static bool ReadPair(IReadOnlyList<Value> args, string function, int minN, out double[] x, out double[] y, out EngineError? error)
    {
        // The out parameters start as empty arrays so they hold a value on every path. TryReadBag
        // then overwrites them.
        x = []; y = [];

        if (!StatisticsValues.TryReadBag(args[0], function, out x, out error)
            || !StatisticsValues.TryReadBag(args[1], function, out y, out error))
        {
            return false;
        }

        // A length mismatch is reported as a dimension error and is checked before the minimum
        // count, so unequal Bags never get the "needs at least" message.
        if (x.Length != y.Length)
        {
            error = StatisticsErrors.Dimension($"{function}: bags have lengths {x.Length} and {y.Length}");
            return false;
        }

        if (x.Length < minN)
        {
            error = StatisticsErrors.Domain(function, $"needs at least {minN} paired values");
            return false;
        }

        error = null;
        return true;
    }
}
