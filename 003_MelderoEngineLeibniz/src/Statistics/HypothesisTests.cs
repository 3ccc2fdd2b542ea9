/*
 * Implements the engine's z, t, chi-square and F hypothesis tests, plus z and t confidence
 * intervals, each as a static verb over the raw positional argument list. Every verb follows the
 * same pipeline. It reads and validates arguments through StatisticsValues and the local
 * ReadPositive and ReadAlpha helpers, returning the first failure as an EngineResult. It then
 * computes the statistic from Descriptive means and variances and Math.NET distributions. Finally
 * it packs the numbers through Standard, ChiSquaredResult, Ci or an inline bag. The class holds no
 * state beyond the DefaultAlpha constant, so verbs are independent and can be called in any order.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics.Distributions;

namespace Meldero.Engine.Leibniz.Statistics;

// ============================================================================
// Hypothesis tests.
//
// Every test verb shares one signature (`args` -> `EngineResult<Value>`),
// takes a trailing `alpha` defaulting to 0.05, and returns, as its last
// step, Standard(...) (a 6-element result bag) or ChiSquaredResult(...)  (a
// 7-element bag). The shared shapes - do not restate them per verb:
//
//   Z-family shape (z_1samp .. z_2prop):
//     p-value = 2 * (1 - Phi(|stat|))   , df = infinity (emitted as Missing)
//     CI      = point +/- z_crit * se   (point = the tested quantity)
//   T-family shape (t_1samp .. t_reg):
//     p-value = 2 * (1 - StudentT(df).CDF(|stat|))
//     CI      = point +/- t_crit * se   (t_crit = StudentT(df) quantile at
//                                         1 - alpha/2)
//   Chi-square shape (chisq_gof, chisq_2way), p = 1 - chi2(df).CDF(stat):
//
//     Result = Bag[ statistic, p-value, df, reject, ci, alpha, <extra> ]
//     chisq_gof / chisq_2way extra = SmallExpected : Bool
//
//     (Where two value sets share a verb, the test "point" is the
//      DIFFERENCE - the quantity the null hypothesis of zero difference
//      tests.)
//
//   `reject` is computed here as `p_value < alpha`. FTest2Samp (below)
//   differs from the shared shape (F/p/df1/reject/critical bounds/alpha/df2,
//   7 elems); CiZ1Samp/2Samp/T1/T2/1Prop/2Prop below return the 5-element
//   CI shape.
// ============================================================================
internal static class HypothesisTests
{
    // 0.05: the default significance level, used when a test verb's
    // optional trailing alpha argument is absent.
    private const double DefaultAlpha = 0.05;

    // ------------------------------------------------------------------
    // Z-tests - args
    //   (values, mu0, sigma [, alpha])          : z_1samp
    //   (values1, values2, sigma1, sigma2 [, alpha]) : z_2samp
    //   (x, n, p0 [, alpha])                     : z_1prop
    //   (x1, n1, x2, n2 [, alpha])              : z_2prop
    // ------------------------------------------------------------------
    public static EngineResult<Value> ZTest1Samp(IReadOnlyList<Value> args)
    {
        // Arguments are read strictly by position, and args is indexed directly, so the first
        // three entries must be present; only alpha at index 3 may be omitted.
        if (!StatisticsValues.TryReadBag(args[0], "z_test_1samp", out var values,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // An empty bag is rejected before the mean is taken; a single value is enough here because
        // sigma is supplied rather than estimated from the data.
        if (values.Length < 1)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("z_test_1samp", "bag is empty"));
        }

        if (!StatisticsValues.TryReadScalar(args[1], "z_test_1samp", "mu0",
                out var mu0, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // ReadPositive rejects sigma <= 0, which keeps se strictly positive so the z division
        // below has a nonzero divisor.
        if (!ReadPositive(args[2], "z_test_1samp", "sigma", out var sigma, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!ReadAlpha(args, 3, "z_test_1samp", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // Example: 16 values with mean 10.5, mu0 = 10 and sigma = 2 give se = 2 / 4 = 0.5 and z =
        // 1.0, so p is about 0.317; at alpha 0.05, zCrit is about 1.96 and the interval is 10.5
        // +/- 0.98.
        int n = values.Length;
        double xbar = Descriptive.MeanOf(values);
        double se = sigma / Math.Sqrt(n);
        double z = (xbar - mu0) / se;
        double p = TwoTailedNormal(z);
        double zCrit = NormalCritical(alpha);
        // The interval is centered on the sample mean rather than on mu0, and mu0 falls outside it
        // exactly when |z| > zCrit, which matches p < alpha.
        double lower = xbar - (zCrit * se);
        double upper = xbar + (zCrit * se);

        return Standard(z, p, double.PositiveInfinity, alpha, lower, upper);
    }

    public static EngineResult<Value> ZTest2Samp(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "z_test_2samp", out var values1,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadBag(args[1], "z_test_2samp", out var values2,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // Both samples are checked together, so one message covers either empty bag, and the
        // sigmas are read only after this check passes.
        if (values1.Length < 1 || values2.Length < 1)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("z_test_2samp",
                    "both bags must be non-empty"));
        }

        if (!ReadPositive(args[2], "z_test_2samp", "sigma1", out var sigma1,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!ReadPositive(args[3], "z_test_2samp", "sigma2", out var sigma2,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!ReadAlpha(args, 4, "z_test_2samp", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        double mean1 = Descriptive.MeanOf(values1);
        double mean2 = Descriptive.MeanOf(values2);
        // Known-sigma standard error of the mean difference: each variance is scaled by its own
        // sample size, so unequal sizes are allowed. Example: sigma1 = 3, n1 = 9 and sigma2 = 4,
        // n2 = 16 give se = sqrt(1 + 1), about 1.414.
        double se = Math.Sqrt(
            (sigma1 * sigma1 / values1.Length) +
            (sigma2 * sigma2 / values2.Length));
        // The sign of z follows argument order (values1 minus values2), and the interval below is
        // for that same difference.
        double z = (mean1 - mean2) / se;
        double p = TwoTailedNormal(z);
        double zCrit = NormalCritical(alpha);
        double diff = mean1 - mean2;
        double lower = diff - (zCrit * se);
        double upper = diff + (zCrit * se);

        return Standard(z, p, double.PositiveInfinity, alpha, lower, upper);
    }

    public static EngineResult<Value> ZTest1Prop(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadInt(args[0], "z_test_1prop", "x", out var x,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadInt(args[1], "z_test_1prop", "n", out var n,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // The counts are range-checked before p0 is read, so an invalid count is reported even
        // when p0 is also invalid; x = 0 and x = n are both accepted.
        if (n < 1 || x < 0 || x > n)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("z_test_1prop",
                    "need 0 <= x <= n and n >= 1"));
        }

        if (!StatisticsValues.TryReadScalar(args[2], "z_test_1prop", "p0", out var p0,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // p0 is kept strictly inside (0, 1) because seH0 multiplies p0 by (1 - p0); at either end
        // it would be zero and z would divide by zero.
        if (p0 <= 0.0 || p0 >= 1.0)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("z_test_1prop", "p0 must be in (0, 1)"));
        }

        if (!ReadAlpha(args, 3, "z_test_1prop", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // The cast makes the division floating-point; integer 30 / 100 would truncate to 0.
        // Example: x = 30, n = 100, p0 = 0.5 give pHat = 0.3, seH0 = sqrt(0.25 / 100) = 0.05 and z
        // = -4.0.
        double pHat = (double)x / n;
        // SE under the null = sqrt(p0(1-p0)/n).
        double seH0 = Math.Sqrt(p0 * (1.0 - p0) / n);
        double z = (pHat - p0) / seH0;
        double p = TwoTailedNormal(z);
        // SE = sqrt(p_hat(1-p_hat)/n); CI via Wald.
        double seP = Math.Sqrt((pHat * (1.0 - pHat)) / n);
        double zCrit = NormalCritical(alpha);
        double lower = pHat - (zCrit * seP);
        double upper = pHat + (zCrit * seP);

        return Standard(z, p, double.PositiveInfinity, alpha, lower, upper);
    }

    public static EngineResult<Value> ZTest2Prop(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadInt(args[0], "z_test_2prop", "x1", out var x1,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadInt(args[1], "z_test_2prop", "n1", out var n1,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadInt(args[2], "z_test_2prop", "x2", out var x2,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadInt(args[3], "z_test_2prop", "n2", out var n2,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // All four counts are read before any range check, so a non-integer argument is reported
        // ahead of an out-of-range one.
        if (n1 < 1 || n2 < 1 || x1 < 0 || x2 < 0 || x1 > n1 || x2 > n2)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("z_test_2prop",
                    "need 0 <= xi <= ni and ni >= 1"));
        }

        if (!ReadAlpha(args, 4, "z_test_2prop", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        double pHat1 = (double)x1 / n1;
        double pHat2 = (double)x2 / n2;
        // pooled p_hat = (x1+x2)/(n1+n2); SE under the null uses it.
        double pPooled = (double)(x1 + x2) / (n1 + n2);
        // When the pooled proportion is 0 or 1 (no successes or no failures in either sample),
        // seH0 is zero and z is not finite, which Standard emits as Missing.
        double seH0 = Math.Sqrt(pPooled * (1.0 - pPooled) * ((1.0 / n1) + (1.0 / n2)));
        double z = (pHat1 - pHat2) / seH0;
        double p = TwoTailedNormal(z);
        // SE = sqrt(p1(1-p1)/n1 + p2(1-p2)/n2); CI via Wald.
        double seDiff = Math.Sqrt(
            ((pHat1 * (1.0 - pHat1)) / n1) + ((pHat2 * (1.0 - pHat2)) / n2));
        double zCrit = NormalCritical(alpha);
        double diff = pHat1 - pHat2;
        double lower = diff - (zCrit * seDiff);
        double upper = diff + (zCrit * seDiff);

        return Standard(z, p, double.PositiveInfinity, alpha, lower, upper);
    }

    // ------------------------------------------------------------------
    // T-tests - args
    //   (values, mu0 [, alpha])                    : t_1samp
    //   (values1, values2 [, equalVar] [, alpha])  : t_2samp
    //   (values1, values2 [, alpha])               : t_paired / t_reg
    // ------------------------------------------------------------------
    public static EngineResult<Value> TTest1Samp(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "t_test_1samp", out var values,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // At least two values are required because the sample variance needs n - 1 > 0, and that
        // same n - 1 becomes df.
        if (values.Length < 2)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("t_test_1samp", "needs at least 2 values"));
        }

        if (!StatisticsValues.TryReadScalar(args[1], "t_test_1samp", "mu0",
                out var mu0, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!ReadAlpha(args, 2, "t_test_1samp", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        int n = values.Length;
        double xbar = Descriptive.MeanOf(values);
        // se is the sample standard deviation divided by sqrt(n); if all values are equal it is
        // zero and t becomes infinite (or NaN when xbar equals mu0), which Standard reports as
        // Missing.
        double se = Math.Sqrt(Descriptive.VarianceOf(values, sample: true))
            / Math.Sqrt(n);
        // Example: 10 values give df = 9, and at alpha 0.05 TCritical returns about 2.262, so the
        // interval is xbar +/- 2.262 * se.
        double df = n - 1;
        double t = (xbar - mu0) / se;
        double p = TwoTailedT(t, df);
        double tCrit = TCritical(alpha, df);
        double lower = xbar - (tCrit * se);
        double upper = xbar + (tCrit * se);

        return Standard(t, p, df, alpha, lower, upper);
    }

    public static EngineResult<Value> TTest2Samp(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "t_test_2samp", out var values1,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadBag(args[1], "t_test_2samp", out var values2,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (values1.Length < 2 || values2.Length < 2)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("t_test_2samp",
                    "both bags need at least 2 values"));
        }

        // The equal-variance flag is optional and is recognized only by its Bool kind at index 2;
        // when present it moves alpha to index 3. So (a, b, 0.01) runs Welch at alpha 0.01, while
        // (a, b, true, 0.01) pools the variances at alpha 0.01.
        bool equalVar = false;
        int index = 2;
        if (args.Count > 2 && args[2].Kind == ValueKind.Bool)
        {
            equalVar = args[2].AsBool;
            index = 3;
        }

        if (!ReadAlpha(args, index, "t_test_2samp", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        int n1 = values1.Length;
        int n2 = values2.Length;
        double mean1 = Descriptive.MeanOf(values1);
        double mean2 = Descriptive.MeanOf(values2);
        double var1 = Descriptive.VarianceOf(values1, sample: true);
        double var2 = Descriptive.VarianceOf(values2, sample: true);

        double se;
        double df;
        if (equalVar)
        {
            // Pooled two-sample t-test: df = n1+n2-2, pooled variance.
            double pooled = (((n1 - 1) * var1) + ((n2 - 1) * var2)) / (n1 + n2 - 2);
            // Example: n1 = n2 = 5 with variances 2 and 4 pool to (8 + 16) / 8 = 3, giving se =
            // sqrt(3 * 0.4), about 1.095, and df = 8.
            se = Math.Sqrt(pooled * ((1.0 / n1) + (1.0 / n2)));
            df = n1 + n2 - 2;
        }
        else
        {
            // Welch's t-test with Welch-Satterthwaite df.
            se = Math.Sqrt((var1 / n1) + (var2 / n2));
            // The Welch df is generally fractional. Example: var1 = 4, n1 = 5 and var2 = 9, n2 =
            // 10 give terms 0.8 and 0.9, so num = 1.7^2 = 2.89, den = 0.16 + 0.09 = 0.25, df =
            // 11.56 and se = sqrt(1.7), about 1.304.
            double num = (((var1 / n1) + (var2 / n2)) * ((var1 / n1) + (var2 / n2)));
            double den = (((var1 / n1) * (var1 / n1)) / (n1 - 1)) +
                         (((var2 / n2) * (var2 / n2)) / (n2 - 1));
            // When both samples are constant, num and den are both zero and df is NaN, which the
            // following lines handle explicitly.
            df = num / den;
        }

        double diff = mean1 - mean2;
        double t = diff / se;
        // The NaN guard skips the distribution calls for an undefined df, so p and the critical
        // value stay NaN and Standard emits them and the bounds as Missing.
        double p = double.IsNaN(df) ? double.NaN : TwoTailedT(t, df);
        double tCrit = double.IsNaN(df) ? double.NaN : TCritical(alpha, df);
        double lower = diff - (tCrit * se);
        double upper = diff + (tCrit * se);

        return Standard(t, p, df, alpha, lower, upper);
    }

    public static EngineResult<Value> TTestPaired(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "t_test_paired", out var values1,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadBag(args[1], "t_test_paired", out var values2,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // Pairs are matched by index, so the lengths must agree; a mismatch is a Dimension error
        // rather than a Domain error, and it is checked before the two-pair minimum.
        if (values1.Length != values2.Length)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Dimension(
                    $"t_test_paired: bags have lengths {values1.Length} and " +
                    $"{values2.Length}"));
        }

        if (values1.Length < 2)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("t_test_paired", "needs at least 2 pairs"));
        }

        if (!ReadAlpha(args, 2, "t_test_paired", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        int n = values1.Length;
        // The test reduces to a one-sample t-test of the differences against zero; swapping the
        // two bags flips the sign of t and of the interval but leaves p unchanged.
        double[] diffs = new double[n];

        for (int i = 0; i < n; i++)
        {
            diffs[i] = values1[i] - values2[i];
        }

        double dbar = Descriptive.MeanOf(diffs);
        double se = Math.Sqrt(Descriptive.VarianceOf(diffs, sample: true))
            / Math.Sqrt(n);
        // df counts pairs, not values: 6 pairs give df = 5 even though 12 numbers were read.
        double df = n - 1;
        double t = dbar / se;
        double p = TwoTailedT(t, df);
        double tCrit = TCritical(alpha, df);
        double lower = dbar - (tCrit * se);
        double upper = dbar + (tCrit * se);

        return Standard(t, p, df, alpha, lower, upper);
    }

    public static EngineResult<Value> TTestReg(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "t_test_reg", out var xValues,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadBag(args[1], "t_test_reg", out var yValues,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (xValues.Length != yValues.Length)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Dimension(
                    $"t_test_reg: bags have lengths {xValues.Length} and " +
                    $"{yValues.Length}"));
        }

        // Three points is the minimum because the residual variance divides by n - 2, which must
        // stay positive.
        if (xValues.Length < 3)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("t_test_reg", "needs at least 3 points"));
        }

        if (!ReadAlpha(args, 2, "t_test_reg", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // t on the slope of a 1-predictor OLS fit (df = n - 2), the shared
        // t-family shape: statistic = slope / SE(slope), p = 2 * (1 - StudentT
        // CDF(|t|)), and CI = slope +/- t_crit * SE(slope). The residuals come
        // from the same fit: SSE = sum(r_i^2) with r_i = y_i - (a + b*x_i),
        // sigma^2 = SSE / (n - 2), SE(slope) = sqrt(sigma^2 / sum((x_i - mean_x)^2)).
        int n = xValues.Length;
        double meanX = Descriptive.MeanOf(xValues);
        double meanY = Descriptive.MeanOf(yValues);

        // Example: points (1, 2), (2, 4), (3, 5) give meanX = 2, meanY about 3.667, sxx = 2 and
        // sxy = 3, so slope = 1.5 and intercept is about 0.667.
        double sxx = 0.0, sxy = 0.0;

        for (int i = 0; i < n; i++)
        {
            double dx = xValues[i] - meanX;
            sxx += dx * dx;
            sxy += dx * (yValues[i] - meanY);
        }

        // sxx is zero only when every x equals the mean, and the slope division below needs a
        // nonzero sxx.
        if (sxx == 0.0)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("t_test_reg",
                    "all x are equal (cannot fit a slope)"));
        }

        double slope = sxy / sxx;
        double intercept = meanY - (slope * meanX);

        // SSE = sum(r_i^2), the residual sum of squares of the OLS fit.
        double sse = 0.0;

        // Continuing the example, the residuals are about -0.167, 0.333 and -0.167, so sse is
        // about 0.167, df = 1, se = sqrt(0.167 / 2), about 0.289, and t is about 5.2.
        for (int i = 0; i < n; i++)
        {
            double r = yValues[i] - (intercept + (slope * xValues[i]));
            sse += r * r;
        }

        double df = n - 2;
        double sigma2 = sse / df;
        double se = Math.Sqrt(sigma2 / sxx);

        // A perfect linear fit makes sse and se zero, so t is infinite (or NaN for a flat fit) and
        // Standard emits it as Missing.
        double t = slope / se;
        double p = TwoTailedT(t, df);
        double tCrit = TCritical(alpha, df);
        double lower = slope - (tCrit * se);
        double upper = slope + (tCrit * se);

        return Standard(t, p, df, alpha, lower, upper);
    }

    // ------------------------------------------------------------------
    // Chi-square tests - args
    //   (observed, expected <both Bag[Real]> [, alpha])      : chisq_gof
    //   (table <Bag of equal-length row Bags> [, alpha])     : chisq_2way
    //
    // Result = Bag[ statistic, p-value, df, reject, ci, alpha, <extra> ]
    // with p = 1 - chi2(df).CDF(stat) (a RIGHT tail), df the chi-square
    // degrees of freedom (k-1, or (r-1)(c-1)), ci = an empty Bag, and
    // SmallExpected = true if any expected count (as given for chisq_gof,
    // or the computed 2-way expected counts) fell below 5 -- a soft
    // assumption-warning flag only; the result still computes.
    // ------------------------------------------------------------------
    public static EngineResult<Value> ChiSqGof(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "chisq_gof", out var observed,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadBag(args[1], "chisq_gof", out var expected,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // Categories are paired by index, so the two bags must have equal lengths; this Dimension
        // error is reported before the two-category minimum is checked.
        if (observed.Length != expected.Length)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Dimension(
                    $"chisq_gof: observed/expected have lengths {observed.Length} " +
                    $"and {expected.Length}"));
        }

        if (observed.Length < 2)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("chisq_gof",
                "needs at least 2 categories"));
        }

        // No rescaling. chi2 = sum((obs-exp)^2/exp); SmallExpected is a soft
        // flag on the raw expected counts.
        bool smallExpected = false;
        double chi2 = 0.0;

        for (int i = 0; i < observed.Length; i++)
        {
            // Each expected count is validated inside the loop because it is the divisor of its
            // term; one non-positive entry fails the whole call, even after earlier terms were
            // summed.
            if (expected[i] <= 0.0)
            {
                return EngineResult<Value>.Fail(StatisticsErrors.Domain("chisq_gof",
                    "expected counts must be > 0"));
            }

            // The flag is set once any expected count is below 5 and is never cleared.
            if (expected[i] < 5.0)
            {
                smallExpected = true;
            }

            // Example: observed [10, 20] against expected [15, 15] gives 25/15 + 25/15, about
            // 3.333, with df = 1. The observed and expected totals are not compared with each
            // other.
            double diff = observed[i] - expected[i];
            chi2 += (diff * diff) / expected[i];
        }

        double df = observed.Length - 1;

        // alpha is read only after the data checks, so a bad table is reported ahead of a bad
        // alpha.
        if (!ReadAlpha(args, 2, "chisq_gof", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // Only the upper tail counts, since large chi-square values are the evidence against the
        // null.
        var cs = new ChiSquared(df);
        double p = 1.0 - cs.CumulativeDistribution(chi2);

        return ChiSquaredResult(chi2, p, df, alpha, smallExpected);
    }

    public static EngineResult<Value> ChiSq2Way(IReadOnlyList<Value> args)
    {
        // The table is first taken as a raw Bag so each row can be read on its own; a row that is
        // not a numeric bag then fails through TryReadBag.
        if (args[0].Kind != ValueKind.Bag)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("chisq_2way",
                "expected a contingency table (Bag of row Bags)"));
        }

        IReadOnlyList<Value> rows = args[0].AsBag;

        if (rows.Count < 2)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("chisq_2way", "needs at least 2 rows"));
        }

        // -1 marks that no row has been seen yet; the first row fixes the column count, and every
        // later row must match it.
        int colCount = -1;
        List<double[]> rowArrays = new List<double[]>(rows.Count);

        foreach (Value row in rows)
        {
            if (!StatisticsValues.TryReadBag(row, "chisq_2way", out var arr,
                    out var err))
            {
                return EngineResult<Value>.Fail(err);
            }

            if (colCount < 0)
            {
                colCount = arr.Length;
            }
            else if (arr.Length != colCount)
            {
                return EngineResult<Value>.Fail(
                    StatisticsErrors.Dimension("chisq_2way: rows differ in length"));
            }

            rowArrays.Add(arr);
        }

        // This is checked after the loop because the column count is known only once the first row
        // has been read; tables of empty or single-value rows fail here.
        if (colCount < 2)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("chisq_2way", "needs at least 2 columns"));
        }

        int r = rowArrays.Count;
        int c = colCount;
        double[] rowTotals = new double[r];
        double[] colTotals = new double[c];
        double total = 0.0;

        // A single pass builds the row totals, the column totals and the grand total, with each
        // cell contributing to all three.
        for (int i = 0; i < r; i++)
        {
            for (int j = 0; j < c; j++)
            {
                double v = rowArrays[i][j];
                rowTotals[i] += v;
                colTotals[j] += v;
                total += v;
            }
        }

        // A non-positive grand total would leave every expected count undefined, because each one
        // divides by total.
        if (total <= 0.0)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("chisq_2way", "table total must be > 0"));
        }

        // SmallExpected is a soft flag; the statistic still computes.
        bool smallExpected = false;
        double chi2 = 0.0;

        for (int i = 0; i < r; i++)
        {
            for (int j = 0; j < c; j++)
            {
                // Expected count under independence. Example: table [[10, 20], [30, 40]] has row
                // totals 30 and 70, column totals 40 and 60 and total 100, so the top-left
                // expected count is 30 * 40 / 100 = 12.
                double e = (rowTotals[i] * colTotals[j]) / total;

                if (e <= 0.0)
                {
                    // Guards against a zero (or negative) row/column total.
                    return EngineResult<Value>.Fail(StatisticsErrors.Domain(
                        "chisq_2way", "a marginal total is zero"));
                }

                if (e < 5.0)
                {
                    smallExpected = true;
                }

                double diff = rowArrays[i][j] - e;
                chi2 += (diff * diff) / e;
            }
        }

        // Example: a 3 by 4 table gives df = 2 * 3 = 6. Alpha sits at index 1 because the whole
        // table is the single first argument.
        double df = (r - 1) * (c - 1);

        // The variable is named err2 because a second err declared in this enclosing scope would
        // clash with the err declared inside the row loop.
        if (!ReadAlpha(args, 1, "chisq_2way", out var alpha, out var err2))
        {
            return EngineResult<Value>.Fail(err2);
        }

        var cs = new ChiSquared(df);
        double p = 1.0 - cs.CumulativeDistribution(chi2);

        return ChiSquaredResult(chi2, p, df, alpha, smallExpected);
    }

    // ------------------------------------------------------------------
    // F-test - args
    //   (values1, values2 [, alpha])                          : f_test_2samp
    //
    // Result = Bag[ F, p-value, df1, reject, critical, alpha, df2 ]
    // -- a DISTINCT 7-element shape from the shared Standard(): p is
    // two-sided (2 * min(cdf, 1 - cdf), capped at 1), critical =
    // Bag[F / FInv(1-alpha/2), F / FInv(alpha/2)] from the F(df1, df2)
    // quantiles at `alpha`, and df2 appended last.
    // ------------------------------------------------------------------
    public static EngineResult<Value> FTest2Samp(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "f_test_2samp", out var values1,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadBag(args[1], "f_test_2samp", out var values2,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // Both samples need two values each for a sample variance, and these give df1 = n1 - 1 and
        // df2 = n2 - 1.
        if (values1.Length < 2 || values2.Length < 2)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("f_test_2samp",
                "both bags need at least 2 values"));
        }

        if (!ReadAlpha(args, 2, "f_test_2samp", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        double var1 = Descriptive.VarianceOf(values1, sample: true);
        double var2 = Descriptive.VarianceOf(values2, sample: true);

        // var2 is the divisor of F, so it must be nonzero.
        if (var2 == 0.0)
        {
            return EngineResult<Value>.Fail(StatisticsErrors.Domain("f_test_2samp",
                "second sample has zero variance"));
        }

        // F is var1 / var2 in argument order, so swapping the bags inverts F and exchanges df1 and
        // df2.
        double f = var1 / var2;
        double df1 = values1.Length - 1;
        double df2 = values2.Length - 1;

        FisherSnedecor dist = new FisherSnedecor(df1, df2);
        double cdf = dist.CumulativeDistribution(f);
        // The two-sided p doubles the smaller tail. Example: cdf = 0.98 gives p = 2 * 0.02 = 0.04,
        // and cdf = 0.3 gives p = 0.6.
        double p = 2.0 * Math.Min(cdf, 1.0 - cdf);
        p = Math.Min(p, 1.0);

        bool reject = p < alpha;

        // Because upperBound exceeds lowerBound, dividing F by each gives criticalLower <
        // criticalUpper, an interval for the ratio of the population variances that contains 1
        // exactly when F lies between the two quantiles.
        double lowerBound = dist.InverseCumulativeDistribution(alpha / 2.0);
        double upperBound = dist.InverseCumulativeDistribution(1.0 - (alpha / 2.0));
        double criticalLower = f / upperBound;
        double criticalUpper = f / lowerBound;

        List<Value> criticalElems = new List<Value>
        {
            StatisticsValues.Real(criticalLower),
            StatisticsValues.Real(criticalUpper)
        };

        // The critical pair takes the slot that Standard uses for the confidence interval, and df2
        // is appended after alpha as the seventh element.
        List<Value> fStats = new List<Value>
        {
            StatisticsValues.Real(f),
            StatisticsValues.Real(p),
            StatisticsValues.Real(df1),
            Value.Bool(reject),
            Value.Bag(criticalElems),
            StatisticsValues.Real(alpha),
            StatisticsValues.Real(df2)
        };

        return EngineResult<Value>.Ok(Value.Bag(fStats));
    }

    // ------------------------------------------------------------------
    // Confidence intervals - args
    //   (values, sigma [, alpha])                    : ci_z_1samp
    //   (values [, alpha])                           : ci_t_1samp
    //   (values1, values2, sigma1, sigma2 [, alpha]) : ci_z_2samp
    //   (values1, values2 [, equalVar] [, alpha])    : ci_t_2samp
    //   (x, n [, alpha])                             : ci_z_1prop
    //   (x1, n1, x2, n2 [, alpha])                   : ci_z_2prop
    //
    // Result = Bag[ lower, upper, point, alpha, margin ]: `point` the point
    // estimate (x̄, x̄₁-x̄₂, p̂, or p̂₁-p̂₂); `margin` the half-width;
    // `lower`/`upper` = center -/+ margin. The center is the point itself,
    // except for ci_z_1prop, which uses the Wilson interval (centered on the
    // Wilson midpoint); ci_z_2prop uses a Wald interval. No
    // `statistic`/`p-value`/`reject`.
    // ------------------------------------------------------------------
    public static EngineResult<Value> CiZ1Samp(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "ci_z_1samp", out var values,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // One value is enough because sigma is given rather than estimated.
        if (values.Length < 1)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("ci_z_1samp", "bag is empty"));
        }

        if (!ReadPositive(args[1], "ci_z_1samp", "sigma", out var sigma, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!ReadAlpha(args, 2, "ci_z_1samp", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        double xbar = Descriptive.MeanOf(values);
        // Example: 25 values with mean 50 and sigma 10 give se = 2 and, at alpha 0.05, a margin of
        // about 3.92, so the interval is roughly [46.08, 53.92].
        double se = sigma / Math.Sqrt(values.Length);
        double margin = NormalCritical(alpha) * se;

        return Ci(xbar - margin, xbar + margin, xbar, alpha, margin);
    }

    public static EngineResult<Value> CiZ2Samp(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "ci_z_2samp", out var values1,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadBag(args[1], "ci_z_2samp", out var values2,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (values1.Length < 1 || values2.Length < 1)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("ci_z_2samp",
                    "both bags must be non-empty"));
        }

        if (!ReadPositive(args[2], "ci_z_2samp", "sigma1", out var sigma1,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!ReadPositive(args[3], "ci_z_2samp", "sigma2", out var sigma2,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!ReadAlpha(args, 4, "ci_z_2samp", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // The point is mean1 minus mean2, so the interval describes values1 relative to values2.
        double diff = Descriptive.MeanOf(values1) - Descriptive.MeanOf(values2);
        double se = Math.Sqrt(
            (sigma1 * sigma1 / values1.Length) +
            (sigma2 * sigma2 / values2.Length));
        double margin = NormalCritical(alpha) * se;

        return Ci(diff - margin, diff + margin, diff, alpha, margin);
    }

    public static EngineResult<Value> CiZ1Prop(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadInt(args[0], "ci_z_1prop", "x", out var x,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadInt(args[1], "ci_z_1prop", "n", out var n,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // x = 0 and x = n are valid here, and the Wilson interval below still has positive width
        // at those extremes.
        if (n < 1 || x < 0 || x > n)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("ci_z_1prop",
                    "need 0 <= x <= n and n >= 1"));
        }

        if (!ReadAlpha(args, 2, "ci_z_1prop", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        double crit = NormalCritical(alpha);
        double pHat = (double)x / n;
        // Example: x = 0, n = 10, alpha 0.05 (crit about 1.96, crit squared about 3.842) give
        // denom about 1.384, mid about 0.192 / 1.384 = 0.139 and halfWidth about (1.96 * 0.098) /
        // 1.384 = 0.139, so the interval is about [0, 0.278].
        double denom = 1.0 + (crit * crit) / n;
        // mid is a weighted average of pHat and 0.5, with weights 1 and crit squared over n, so
        // the center is pulled toward 0.5 and the interval is not symmetric about pHat.
        double mid = (pHat + (1.0 / (2.0 * n) * crit * crit)) / denom;
        double halfWidth =
            (crit * Math.Sqrt((pHat * (1.0 - pHat) / n) + (crit * crit / (4.0 * n * n)))) /
            denom;

        // The point passed is pHat, not mid, so the reported point sits off-center whenever pHat
        // differs from 0.5, and margin is the half-width about mid.
        return Ci(mid - halfWidth, mid + halfWidth, pHat, alpha, halfWidth);
    }

    public static EngineResult<Value> CiZ2Prop(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadInt(args[0], "ci_z_2prop", "x1", out var x1,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadInt(args[1], "ci_z_2prop", "n1", out var n1,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadInt(args[2], "ci_z_2prop", "x2", out var x2,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadInt(args[3], "ci_z_2prop", "n2", out var n2,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (n1 < 1 || n2 < 1 || x1 < 0 || x2 < 0 || x1 > n1 || x2 > n2)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("ci_z_2prop",
                    "need 0 <= xi <= ni and ni >= 1"));
        }

        if (!ReadAlpha(args, 4, "ci_z_2prop", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        double pHat1 = (double)x1 / n1;
        double pHat2 = (double)x2 / n2;
        // No pooling is used here, only the unpooled Wald error, so when each proportion is 0 or
        // 1, se and margin are zero and the interval is the single point diff.
        double diff = pHat1 - pHat2;
        double se = Math.Sqrt(
            ((pHat1 * (1.0 - pHat1)) / n1) + ((pHat2 * (1.0 - pHat2)) / n2));
        double margin = NormalCritical(alpha) * se;

        return Ci(diff - margin, diff + margin, diff, alpha, margin);
    }

    public static EngineResult<Value> CiT1Samp(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "ci_t_1samp", out var values,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        // Two values are the minimum because the sample variance and df = n - 1 both need n > 1.
        if (values.Length < 2)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("ci_t_1samp", "needs at least 2 values"));
        }

        if (!ReadAlpha(args, 1, "ci_t_1samp", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        int n = values.Length;
        double xbar = Descriptive.MeanOf(values);
        double se = Math.Sqrt(Descriptive.VarianceOf(values, sample: true))
            / Math.Sqrt(n);
        double df = n - 1;
        // This is the same interval as t_1samp's, but without a mu0 argument, which is why alpha
        // sits at index 1.
        double tCrit = TCritical(alpha, df);
        double margin = tCrit * se;

        return Ci(xbar - margin, xbar + margin, xbar, alpha, margin);
    }

    public static EngineResult<Value> CiT2Samp(IReadOnlyList<Value> args)
    {
        if (!StatisticsValues.TryReadBag(args[0], "ci_t_2samp", out var values1,
                out var err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (!StatisticsValues.TryReadBag(args[1], "ci_t_2samp", out var values2,
                out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        if (values1.Length < 2 || values2.Length < 2)
        {
            return EngineResult<Value>.Fail(
                StatisticsErrors.Domain("ci_t_2samp",
                    "both bags need at least 2 values"));
        }

        // The optional Bool flag and the alpha index shift work exactly as in t_2samp.
        bool equalVar = false;
        int index = 2;
        if (args.Count > 2 && args[2].Kind == ValueKind.Bool)
        {
            equalVar = args[2].AsBool;
            index = 3;
        }

        if (!ReadAlpha(args, index, "ci_t_2samp", out var alpha, out err))
        {
            return EngineResult<Value>.Fail(err);
        }

        int n1 = values1.Length;
        int n2 = values2.Length;
        double var1 = Descriptive.VarianceOf(values1, sample: true);
        double var2 = Descriptive.VarianceOf(values2, sample: true);
        double diff = Descriptive.MeanOf(values1) - Descriptive.MeanOf(values2);

        double se;
        double df;
        // The se and df branches repeat t_2samp's, so for a nonzero se the two verbs give the same
        // interval from the same arguments.
        if (equalVar)
        {
            double pooled =
                (((n1 - 1) * var1) + ((n2 - 1) * var2)) / (n1 + n2 - 2);
            se = Math.Sqrt(pooled * ((1.0 / n1) + (1.0 / n2)));
            df = n1 + n2 - 2;
        }
        else
        {
            se = Math.Sqrt((var1 / n1) + (var2 / n2));
            double num = (((var1 / n1) + (var2 / n2)) * ((var1 / n1) + (var2 / n2)));
            double den = (((var1 / n1) * (var1 / n1)) / (n1 - 1)) +
                         (((var2 / n2) * (var2 / n2)) / (n2 - 1));
            df = num / den;
        }

        // When se is zero (both samples constant), the Welch df is 0/0 = NaN; the guard returns a
        // zero margin instead of calling TCritical, so the interval is the single point diff.
        double margin = se == 0.0 ? 0.0 : TCritical(alpha, df) * se;

        return Ci(diff - margin, diff + margin, diff, alpha, margin);
    }

    // The shared 6-element test result shape:
    //   Bag[ statistic, p-value, df, reject, Bag[ciLower, ciUpper], alpha ]
    private static EngineResult<Value> Standard(
        double stat,
        double p,
        double df,
        double alpha,
        double ciLower,
        double ciUpper
    )
    {
        // A non-finite statistic, p-value, df or CI bound (e.g. a zero
        // standard error, or the z-families' infinite df) is emitted as
        // Missing via RealOrMissing.
        bool reject = p < alpha;

        // Only alpha bypasses RealOrMissing, since ReadAlpha has already confined it to (0, 1). A
        // NaN p gives reject = false above, because every comparison with NaN is false.
        List<Value> elems = new List<Value>
        {
            StatisticsValues.RealOrMissing(stat),
            StatisticsValues.RealOrMissing(p),
            StatisticsValues.RealOrMissing(df),
            Value.Bool(reject),
            Value.Bag(new List<Value>
            {
                StatisticsValues.RealOrMissing(ciLower),
                StatisticsValues.RealOrMissing(ciUpper)
            }),
            StatisticsValues.Real(alpha)
        };

        return EngineResult<Value>.Ok(Value.Bag(elems));
    }

    // The Chi-square result shape (Standard + SmallExpected):
    // Bag[ statistic, p-value, df, reject, ci, alpha, SmallExpected ],
    // exactly 7 elements. ci = an empty Bag (Chi-square has no confidence
    // interval). p is the right-tail 1 - chi2(df).CDF(stat); reject =
    // p < alpha.
    private static EngineResult<Value> ChiSquaredResult(
        double chi2,
        double p,
        double df,
        double alpha,
        bool smallExpected
    )
    {
        // Positions 0 to 5 line up with Standard's shape, with the empty Bag in the ci slot, so
        // SmallExpected is the only added element; every number here goes through Real.
        bool reject = p < alpha;

        return EngineResult<Value>.Ok(Value.Bag(new List<Value>
        {
            StatisticsValues.Real(chi2),
            StatisticsValues.Real(p),
            StatisticsValues.Real(df),
            Value.Bool(reject),
            Value.Bag(Array.Empty<Value>()),
            StatisticsValues.Real(alpha),
            Value.Bool(smallExpected)
        }));
    }

    // The CI result shape: 5 elements, [lower, upper, point, alpha, margin]
    // - no statistic/p-value/df/reject.
    private static EngineResult<Value> Ci(
        double lower,
        double upper,
        double point,
        double alpha,
        double margin
    )
    {
        // The caller computes lower and upper, and this helper only packages them, so for the
        // Wilson interval the center between the bounds is not the point.
        return EngineResult<Value>.Ok(Value.Bag(new List<Value>
        {
            StatisticsValues.Real(lower),
            StatisticsValues.Real(upper),
            StatisticsValues.Real(point),
            StatisticsValues.Real(alpha),
            StatisticsValues.Real(margin)
        }));
    }

    // Two-sided p-value, Normal: 2 * (1 - Phi(|z|)).
    private static double TwoTailedNormal(double z)
    {
        // The absolute value reflects z so that one upper tail, doubled, gives the two-sided p.
        // Example: z = -1.96 gives cdf about 0.975 and p about 0.05.
        var n = new Normal(0.0, 1.0);
        double cdf = n.CumulativeDistribution(Math.Abs(z));

        return 2.0 * (1.0 - cdf);
    }

    // Two-sided p-value, Student-t: 2 * (1 - T(df).CDF(|t|)) - same
    // reflected form as TwoTailedNormal.
    private static double TwoTailedT(double t, double df)
    {
        // Location 0 and scale 1 make this the standard Student-t; df may be fractional, as with
        // the Welch df from TTest2Samp and CiT2Samp.
        var dist = new StudentT(0.0, 1.0, df);
        double cdf = dist.CumulativeDistribution(Math.Abs(t));

        return 2.0 * (1.0 - cdf);
    }

    // Two-sided Normal critical value: the standard Normal quantile at
    // 1 - alpha/2.
    private static double NormalCritical(double alpha)
    {
        // Example: alpha 0.05 asks for the 0.975 quantile, about 1.96, and alpha 0.01 gives about
        // 2.576.
        return new Normal(0.0, 1.0).InverseCumulativeDistribution(1.0 - (alpha / 2.0));
    }

    // T critical value: the standard Student-t(df) quantile at 1 - alpha/2,
    // the df sibling of NormalCritical above.
    private static double TCritical(double alpha, double df)
    {
        // Example: alpha 0.05 with df = 9 gives about 2.262; as df grows the value approaches
        // NormalCritical's.
        return new StudentT(0.0, 1.0, df).InverseCumulativeDistribution(1.0 - (alpha / 2.0));
    }

    // Reads a scalar (Real or Int) that must be strictly positive.
    private static bool ReadPositive(
        Value v,
        string name,
        string role,
        out double value,
        out EngineError error
    )
    {
        // The scalar read and the sign check both build their errors from name and role, so each
        // message names the verb and the argument.
        if (!StatisticsValues.TryReadScalar(v, name, role, out value, out error))
        {
            return false;
        }

        // Zero is rejected along with negatives because callers scale a standard error by this
        // value and then divide by that error.
        if (value <= 0.0)
        {
            error = StatisticsErrors.Domain(name, role + " must be > 0");

            return false;
        }

        error = null;

        return true;
    }

    // Reads the significance level at `index`; absent arg -> DefaultAlpha,
    // present arg read via TryReadScalar (Real or Int) and range-checked
    // 0 < alpha < 1.
    private static bool ReadAlpha(
        IReadOnlyList<Value> args,
        int index,
        string name,
        out double alpha,
        out EngineError error
    )
    {
        // Absence is judged by count alone: any value present at index is read as alpha, so a
        // trailing argument of the wrong kind fails rather than falling back to the default.
        if (args.Count <= index)
        {
            alpha = DefaultAlpha;
            error = null;

            return true;
        }

        if (!StatisticsValues.TryReadScalar(args[index], name, "alpha", out alpha,
                out error))
        {
            return false;
        }

        // Both ends are excluded: alpha = 0 would ask the critical-value helpers for the 1.0
        // quantile, and alpha = 1 would give a zero critical value.
        if (alpha <= 0.0 || alpha >= 1.0)
        {
            error = StatisticsErrors.Domain(name, "alpha must be in (0, 1)");

            return false;
        }

        error = null;

        return true;
    }
}
