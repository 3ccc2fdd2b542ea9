/*
 * Exposes the gamma, log-gamma, beta, erf and erfc functions from MathNet.Numerics. Each one reads
 * scalar arguments through StatisticsValues and applies a domain check where the function has one:
 * gamma rejects its poles, log-gamma rejects x ≤ 0, and beta rejects a or b ≤ 0. Erf and erfc
 * accept any number. A result goes back through StatisticsValues.Scalar, and a read failure or
 * domain failure goes back as an EngineResult failure.
 */
namespace Meldero.Engine.Leibniz.Statistics;

using MathNet.Numerics;

/// <summary>Special functions: γ, ln γ, β and erf/erfc
/// (MathNet.Numerics) with CASL-compatible domain diagnostics — non-positive-integer pole for Γ,
/// x ≤ 0 for ln Γ, a,b ≤ 0 for β.</summary>
internal static class SpecialFunctionsOps
{
    public static EngineResult<Value> Gamma(IReadOnlyList<Value> args)
    {
        // The pole check runs before MathNet is called, so x = 0, −1, −2 and similar values
        // produce a domain error instead of reaching Gamma.
        return !StatisticsValues.TryReadScalar(args[0], "gamma_fn", "x", out double x, out EngineError? error)
            ? EngineResult<Value>.Fail(error!)
            : IsNonPositiveInteger(x)
            ? EngineResult<Value>.Fail(StatisticsErrors.Domain("gamma_fn", "undefined at non-positive integers"))
            : StatisticsValues.Scalar(MathNet.Numerics.SpecialFunctions.Gamma(x), "gamma_fn");
    }

    public static EngineResult<Value> LogGamma(IReadOnlyList<Value> args)
    {
        return !StatisticsValues.TryReadScalar(args[0], "log_gamma_fn", "x", out double x, out EngineError? error)
            ? EngineResult<Value>.Fail(error!)
            : x <= 0
            ? EngineResult<Value>.Fail(StatisticsErrors.Domain("log_gamma_fn", "x must be > 0"))
            : StatisticsValues.Scalar(MathNet.Numerics.SpecialFunctions.GammaLn(x), "log_gamma_fn");
    }

    public static EngineResult<Value> Beta(IReadOnlyList<Value> args)
    {
        // Both arguments are read before the domain test, so a bad b is reported even when a is
        // valid.
        return !StatisticsValues.TryReadScalar(args[0], "beta_fn", "a", out double a, out EngineError? error)
            ? EngineResult<Value>.Fail(error!)
            : !StatisticsValues.TryReadScalar(args[1], "beta_fn", "b", out double b, out error)
            ? EngineResult<Value>.Fail(error!)
            : a <= 0 || b <= 0
            ? EngineResult<Value>.Fail(StatisticsErrors.Domain("beta_fn", "a and b must be > 0"))
            : StatisticsValues.Scalar(MathNet.Numerics.SpecialFunctions.Beta(a, b), "beta_fn");
    }

    public static EngineResult<Value> Erf(IReadOnlyList<Value> args)
    {
        return !StatisticsValues.TryReadScalar(args[0], "erf", "x", out double x, out EngineError? error)
            ? EngineResult<Value>.Fail(error!)
            : StatisticsValues.Scalar(MathNet.Numerics.SpecialFunctions.Erf(x), "erf");
    }

    public static EngineResult<Value> Erfc(IReadOnlyList<Value> args)
    {
        return !StatisticsValues.TryReadScalar(args[0], "erfc", "x", out double x, out EngineError? error)
            ? EngineResult<Value>.Fail(error!)
            : StatisticsValues.Scalar(MathNet.Numerics.SpecialFunctions.Erfc(x), "erfc");
    }

    /// <summary>
    /// The tolerance 1e-12 also treats values within rounding error of a non-positive integer as
    /// poles. Example: −2.0000000000001 counts as −2, while −2.5 passes through to Gamma.
    /// </summary>
    private static bool IsNonPositiveInteger(double x) => x <= 0 && Math.Abs(x - Math.Round(x)) < 1e-12;
}
