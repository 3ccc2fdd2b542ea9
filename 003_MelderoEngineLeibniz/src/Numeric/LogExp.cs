/*
 * Implements logarithms and exponentials. Each takes an argument list plus evaluation options and
 * returns an EngineResult. Complex arguments go to System.Numerics.Complex; real arguments are
 * converted to Double, computed with Math and wrapped by NumericValues.FromDouble. Two helpers
 * share the dispatch: one rejects non-positive reals before applying the function, and the other
 * applies it to any real.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Meldero.Engine.Leibniz.Numeric;

/// <summary>
/// The <c>logexp</c> category (Reference/NumericEngine.md §4.2): log10,
/// ln, log_a, exp, exp10, exp2. Real-domain logarithms fail with a domain
/// error for non-positive inputs; all functions extend to ℂ.
/// </summary>
internal static class LogExp
{
    public const string Category = "logexp";

    public static EngineResult<Value> Log10(
        IReadOnlyList<Value> args, NumericEvalOptions options)
        => RealPositiveOrComplex(args[0], "log",
            Math.Log10, z => Complex.Log10(z));

    public static EngineResult<Value> Ln(
        IReadOnlyList<Value> args, NumericEvalOptions options)
        => RealPositiveOrComplex(args[0], "ln", Math.Log, Complex.Log);

    /// <summary>
    /// The base comes first: log_a(2, 8) computes ln 8 / ln 2, which is 3 up to Double rounding.
    /// </summary>
    public static EngineResult<Value> LogBase(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        Value bValue = args[0];
        Value x = args[1];

        if (bValue.Kind == ValueKind.Complex || x.Kind == ValueKind.Complex)
        {
            var b = NumericValues.ToComplex(bValue);
            var z = NumericValues.ToComplex(x);
            // Base 1 makes Log(b) zero and so the divisor zero, and a zero base or argument has no
            // logarithm, so these fail up front.
            if (b == Complex.Zero || b == Complex.One || z == Complex.Zero)
                return EngineResult<Value>.Fail(NumericErrors.Domain("log_a", "invalid base or argument"));
            return NumericValues.FromComplex(Complex.Log(z) / Complex.Log(b), "log_a");
        }

        var bd = NumericValues.ToDouble(bValue);
        var xd = NumericValues.ToDouble(x);
        // The same exclusions apply to reals, plus any negative base or argument; a negative real
        // is not promoted to Complex.
        if (bd <= 0 || bd == 1 || xd <= 0)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("log_a",
                $"base {bd}, value {xd}"));
        }

        return NumericValues.FromDouble(Math.Log(xd) / Math.Log(bd), "log_a");
    }

    public static EngineResult<Value> Exp(
        IReadOnlyList<Value> args, NumericEvalOptions options)
        => RealOrComplex(args[0], "exp", Math.Exp, Complex.Exp);

    public static EngineResult<Value> Exp10(
        IReadOnlyList<Value> args, NumericEvalOptions options)
        => RealOrComplex(args[0], "exp10",
            x => Math.Pow(10, x), z => Complex.Pow(new Complex(10, 0), z));

    public static EngineResult<Value> Exp2(
        IReadOnlyList<Value> args, NumericEvalOptions options)
        => RealOrComplex(args[0], "exp2",
            x => Math.Pow(2, x), z => Complex.Pow(new Complex(2, 0), z));

    // -- helpers -----------------------------------------------------------

    /// <summary>Real-domain function with a domain error for
    /// non-positive inputs; complex inputs overload.</summary>
    private static EngineResult<Value> RealPositiveOrComplex(
        Value x, string fn, Func<double, double> realOp, Func<Complex, Complex> complexOp)
    {
        if (x.Kind == ValueKind.Complex)
            return NumericValues.FromComplex(complexOp(x.AsComplex), fn);
        var d = NumericValues.ToDouble(x);
        // Zero and negatives fail instead of reaching Math.Log, which would return -infinity or
        // NaN. A real -1 is an error, while a Complex -1 passed to ln gives iπ.
        if (d <= 0)
            return EngineResult<Value>.Fail(NumericErrors.Domain(fn, NumericValues.Describe(x)));
        return NumericValues.FromDouble(realOp(d), fn);
    }

    /// <summary>Function defined on ℂ (exp family).</summary>
    private static EngineResult<Value> RealOrComplex(
        Value x, string fn, Func<double, double> realOp, Func<Complex, Complex> complexOp)
    {
        if (x.Kind == ValueKind.Complex)
            return NumericValues.FromComplex(complexOp(x.AsComplex), fn);
        // No domain check is made, since every real input is valid for the exp family.
        return NumericValues.FromDouble(realOp(NumericValues.ToDouble(x)), fn);
    }
}
