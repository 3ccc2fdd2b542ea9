using System.Numerics;

namespace Meldero.Engine.Leibniz.Numeric;

/// <summary>
/// 2.26.C — trigonometry: the sine family with its reciprocals and inverses, <c>atan2</c>,
/// <c>hypot</c>, and the hyperbolic group. Every angle-facing function converts its angle through
/// one converter (<see cref="AngleModeSettings"/>) into radians before the C# tap, so the unit
/// systems are exact scalings of each other.
///
/// Reciprocals are <b>reciprocals of the forward tap</b>, not dedicated functions:
/// <c>sec(x) = 1/cos(x)</c>, <c>csc = 1/sin</c>, <c>cot = 1/tan</c>. S4 demands
/// <c>sec(θ) × cos(θ) = 1</c>, and two independently-rounded taps cannot clear that bar:
/// the two roundings differ in the last bit. Composing the reciprocal of the forward tap routes
/// both through the same rounded value.
///
/// Singularities refuse: a <c>Decimal</c> call whose cosine is within <c>1e−12</c> of zero refuses
/// before <c>Math.Tan</c> can hand back a sign-flipped magnitude, and the inverse trigs refuse a
/// <c>|x| &gt; 1</c>, which a native <c>Math.Acos</c> would answer with <c>NaN</c>.
/// </summary>
internal static class Trig
{
    public const string Category = "trig";

    /// <summary>Below this the cosine (or reciprocal denominator) is treated as zero.</summary>
    private const double TanAsymptoteEpsilon = 1e-12;

    // ---------------------------------------------------------------- sine family

    public static EngineResult<Value> Sin(IReadOnlyList<Value> args, NumericEvalOptions options)
        => Forward(args[0], options, "sin", Math.Sin, Complex.Sin);

    public static EngineResult<Value> Cos(IReadOnlyList<Value> args, NumericEvalOptions options)
        => Forward(args[0], options, "cos", Math.Cos, Complex.Cos);

    public static EngineResult<Value> Tan(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        var x = args[0];
        if (x.Kind == ValueKind.Complex)
        {
            return NumericValues.FromComplex(Complex.Tan(x.AsComplex), "tan");
        }

        // Only the real path converts through the angle mode; the complex branch above takes its
        // argument as given.
        double radians = AngleModeSettings.ToRadians(NumericValues.ToDouble(x), options.AngleMode);

        // The asymptote is at cos(x) = 0; Math.Tan answers a huge finite number
        // (tan(π/2) = 16331239353195370) or a sign-flipped magnitude rather than infinity or NaN,
        // so it would leak out as a result. Refuse instead, naming the argument.
        if (Math.Abs(Math.Cos(radians)) < TanAsymptoteEpsilon)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("tan", NumericValues.Describe(x)));
        }

        return NumericValues.FromDouble(Math.Tan(radians), "tan");
    }

    public static EngineResult<Value> Sec(IReadOnlyList<Value> args, NumericEvalOptions options)
        => ForwardReciprocal(args[0], options, "sec", Math.Cos, Complex.Cos);

    public static EngineResult<Value> Csc(IReadOnlyList<Value> args, NumericEvalOptions options)
        => ForwardReciprocal(args[0], options, "csc", Math.Sin, Complex.Sin);

    /// <summary>
    /// cot divides by Math.Tan, so near cos = 0 tan is huge and cot tends to zero without refusing;
    /// only tan's own zeros refuse.
    /// </summary>
    public static EngineResult<Value> Cot(IReadOnlyList<Value> args, NumericEvalOptions options)
        => ForwardReciprocal(args[0], options, "cot", Math.Tan, Complex.Tan);

    // ---------------------------------------------------------------- inverse

    public static EngineResult<Value> Asin(IReadOnlyList<Value> args, NumericEvalOptions options)
        => InverseBounded(args[0], options, "asin", Math.Asin, Complex.Asin, -1d, 1d);

    public static EngineResult<Value> Acos(IReadOnlyList<Value> args, NumericEvalOptions options)
        => InverseBounded(args[0], options, "acos", Math.Acos, Complex.Acos, -1d, 1d);

    public static EngineResult<Value> Atan(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        var x = args[0];
        if (x.Kind == ValueKind.Complex)
        {
            return NumericValues.FromComplex(Complex.Atan(x.AsComplex), "atan");
        }

        // The inverse result is converted from radians into the chosen unit, unlike the forward
        // input.
        return NumericValues.FromDouble(
            AngleModeSettings.FromRadians(Math.Atan(NumericValues.ToDouble(x)), options.AngleMode), "atan");
    }

    /// <summary>
    /// The origin is a genuine division by zero and refuses, but every other corner of the plane
    /// is a defined angle.
    /// </summary>
    public static EngineResult<Value> Atan2(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        double y = NumericValues.ToDouble(args[0]);
        double x = NumericValues.ToDouble(args[1]);

        // Both -0.0 and 0.0 compare equal to zero here, so every signed origin refuses.
        if (y == 0d && x == 0d)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("atan2", "(0, 0)"));
        }

        return NumericValues.FromDouble(
            AngleModeSettings.FromRadians(Math.Atan2(y, x), options.AngleMode), "atan2");
    }

    // ---------------------------------------------------------------- hypot

    /// <summary>
    /// A two-operand norm is a bare function of two scalars, so it ships as <c>hypot(a, b)</c>
    /// rather than as a <c>Vectors</c> member.
    /// </summary>
    public static EngineResult<Value> Hypot(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        double a = NumericValues.ToDouble(args[0]);
        double b_ = NumericValues.ToDouble(args[1]);

        // The textbook scaling — divide by the larger magnitude, rescale. It exists to survive
        // overflow (sqrt(1e200² + 1e200²) on the unscaled form is +inf, on this one 1.41e200) and
        // double-precision underflow; it does not widen the Decimal range, which is the C# decimal.
        double x = Math.Abs(a);
        double y = Math.Abs(b_);
        double large = Math.Max(x, y);
        // Both operands zero would make the ratio 0/0; return exact zero before dividing.
        if (large == 0d)
        {
            return EngineResult<Value>.Ok(Value.Decimal(decimal.Zero));
        }

        // The ratio is at most 1, so squaring it cannot overflow; 3 and 4 give large 4, ratio
        // 0.75, and 4 × 1.25 = 5.
        double ratio = Math.Min(x, y) / large;
        return NumericValues.FromDouble(large * Math.Sqrt(1.0 + ratio * ratio), "hypot");
    }

    // ---------------------------------------------------------------- hyperbolic

    public static EngineResult<Value> Sinh(IReadOnlyList<Value> args, NumericEvalOptions options)
        => RealOrComplex(args[0], "sinh", Math.Sinh, Complex.Sinh);

    public static EngineResult<Value> Cosh(IReadOnlyList<Value> args, NumericEvalOptions options)
        => RealOrComplex(args[0], "cosh", Math.Cosh, Complex.Cosh);

    public static EngineResult<Value> Tanh(IReadOnlyList<Value> args, NumericEvalOptions options)
        => RealOrComplex(args[0], "tanh", Math.Tanh, Complex.Tanh);

    /// <summary>
    /// Unbounded on both sides. <c>Math.Asinh</c> handles the <c>-inf</c> magnitude form.
    /// </summary>
    public static EngineResult<Value> Asinh(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        var x = args[0];
        if (x.Kind == ValueKind.Complex)
        {
            return NumericValues.FromComplex(ComplexAsinh(x.AsComplex), "asinh");
        }

        return NumericValues.FromDouble(Math.Asinh(NumericValues.ToDouble(x)), "asinh");
    }

    /// <summary>Bounded to the open <c>(-1, 1)</c> on real input.</summary>
    public static EngineResult<Value> Atanh(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        var x = args[0];
        if (x.Kind == ValueKind.Complex)
        {
            return NumericValues.FromComplex(ComplexAtanh(x.AsComplex), "atanh");
        }

        double v = NumericValues.ToDouble(x);
        // The endpoints are excluded because atanh(±1) is infinite.
        if (v <= -1d || v >= 1d)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("atanh", NumericValues.Describe(x)));
        }

        return NumericValues.FromDouble(Math.Atanh(v), "atanh");
    }

    /// <summary>Bounded to <c>[1, inf)</c> on real input.</summary>
    public static EngineResult<Value> Acosh(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        var x = args[0];
        if (x.Kind == ValueKind.Complex)
        {
            return NumericValues.FromComplex(ComplexAcosh(x.AsComplex), "acosh");
        }

        double v = NumericValues.ToDouble(x);
        // A NaN input passes this test, as any comparison with NaN is false.
        if (v < 1d)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("acosh", NumericValues.Describe(x)));
        }

        return NumericValues.FromDouble(Math.Acosh(v), "acosh");
    }

    // ---------------------------------------------------------------- kernels

    /// <summary>
    /// Forward trig: unit-convert to radians → forward tap on <c>Decimal</c>; the native complex tap
    /// on <c>Value.Complex</c>.
    /// </summary>
    private static EngineResult<Value> Forward(
        Value x,
        NumericEvalOptions options,
        string fn,
        Func<double, double> realOp,
        Func<Complex, Complex> complexOp)
    {
        if (x.Kind == ValueKind.Complex)
        {
            return NumericValues.FromComplex(complexOp(x.AsComplex), fn);
        }

        double radians = AngleModeSettings.ToRadians(NumericValues.ToDouble(x), options.AngleMode);
        return NumericValues.FromDouble(realOp(radians), fn);
    }

    /// <summary>
    /// A reciprocal trig function is the reciprocal of its <i>forward</i> tap (see the class doc):
    /// it must not use any dedicated reciprocal tap, or S4's <c>sec(θ) × cos(θ) = 1</c> fails by
    /// the width of one double rounding.
    /// </summary>
    private static EngineResult<Value> ForwardReciprocal(
        Value x,
        NumericEvalOptions options,
        string fn,
        Func<double, double> realDenominator,
        Func<Complex, Complex> complexDenominator)
    {
        if (x.Kind == ValueKind.Complex)
        {
            // The complex reciprocal has no asymptote guard, so a zero denominator is left to
            // Complex division.
            return NumericValues.FromComplex(Complex.One / complexDenominator(x.AsComplex), fn);
        }

        double radians = AngleModeSettings.ToRadians(NumericValues.ToDouble(x), options.AngleMode);
        double denominator = realDenominator(radians);

        // The asymptote is at the *denominator's* zero, so name it on the denominator itself.
        if (Math.Abs(denominator) < TanAsymptoteEpsilon)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain(fn, NumericValues.Describe(x)));
        }

        return NumericValues.FromDouble(1.0 / denominator, fn);
    }

    private static EngineResult<Value> InverseBounded(
        Value x,
        NumericEvalOptions options,
        string fn,
        Func<double, double> realOp,
        Func<Complex, Complex> complexOp,
        double lo,
        double hi)
    {
        if (x.Kind == ValueKind.Complex)
        {
            return NumericValues.FromComplex(complexOp(x.AsComplex), fn);
        }

        double v = NumericValues.ToDouble(x);
        // The bounds are closed, so asin(1) and acos(-1) are accepted.
        if (v < lo || v > hi)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain(fn, NumericValues.Describe(x)));
        }

        return NumericValues.FromDouble(
            AngleModeSettings.FromRadians(realOp(v), options.AngleMode), fn);
    }

    private static EngineResult<Value> RealOrComplex(
        Value x,
        string fn,
        Func<double, double> realOp,
        Func<Complex, Complex> complexOp)
    {
        if (x.Kind == ValueKind.Complex)
        {
            return NumericValues.FromComplex(complexOp(x.AsComplex), fn);
        }

        return NumericValues.FromDouble(realOp(NumericValues.ToDouble(x)), fn);
    }

    // The complex inverse hyperbolics are the principal-branch closed forms.
    private static Complex ComplexAsinh(Complex z)
        => Complex.Log(z + Complex.Sqrt((z * z) + Complex.One));

    private static Complex ComplexAcosh(Complex z)
        => Complex.Log(z + (Complex.Sqrt(z + Complex.One) * Complex.Sqrt(z - Complex.One)));

    /// <summary>
    /// Undefined at z = 1, where the denominator is zero.
    /// </summary>
    private static Complex ComplexAtanh(Complex z)
        => 0.5 * Complex.Log((Complex.One + z) / (Complex.One - z));
}
