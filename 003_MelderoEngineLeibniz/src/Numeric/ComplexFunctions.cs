/*
 * Extracts parts of complex values and converts them between rectangular and polar form, turning
 * the first argument into a System.Numerics.Complex through NumericValues.ToComplex. Angles follow
 * options.AngleMode through AngleModeSettings. Polar form is held in a Complex with magnitude as
 * the real part and angle as the imaginary part; ToPolar writes this layout and ToRect reads it
 * back.
 */
using System.Numerics;

namespace Meldero.Engine.Leibniz.Numeric;

// Complex-number functions — Re, Im, Conj, Mag, Arg, ToPolar, ToRect.
internal static class ComplexFunctions
{
    public const string Category = "complex";

    public static EngineResult<Value> Re(IReadOnlyList<Value> args, NumericEvalOptions options) =>
        NumericValues.FromDouble(NumericValues.ToComplex(args[0]).Real, "re");

    public static EngineResult<Value> Im(IReadOnlyList<Value> args, NumericEvalOptions options) =>
        NumericValues.FromDouble(NumericValues.ToComplex(args[0]).Imaginary, "im");

    public static EngineResult<Value> Conj(IReadOnlyList<Value> args, NumericEvalOptions options) =>
        NumericValues.FromComplex(Complex.Conjugate(NumericValues.ToComplex(args[0])), "conj");

    public static EngineResult<Value> Mag(IReadOnlyList<Value> args, NumericEvalOptions options) =>
        NumericValues.FromDouble(Complex.Abs(NumericValues.ToComplex(args[0])), "mag");

    public static EngineResult<Value> Arg(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        var c = NumericValues.ToComplex(args[0]);
        // Zero has no defined direction, so it fails with a domain error instead of reporting an
        // angle.
        if (c == Complex.Zero)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("arg", "0"));
        }
        return NumericValues.FromDouble(AngleModeSettings.FromRadians(c.Phase, options.AngleMode), "arg");
    }

    public static EngineResult<Value> ToPolar(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        var c = NumericValues.ToComplex(args[0]);
        var r = c.Magnitude;
        var theta = AngleModeSettings.FromRadians(c.Phase, options.AngleMode);
        // For 3+4i this gives real part 5 and imaginary part atan2(4, 3) radians, converted to the
        // current angle mode.
        return NumericValues.FromComplex(new Complex(r, theta), "to_polar");
    }

    public static EngineResult<Value> ToRect(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        var c = NumericValues.ToComplex(args[0]);
        var r = c.Real;
        var theta = AngleModeSettings.ToRadians(c.Imaginary, options.AngleMode);
        return NumericValues.FromComplex(Complex.FromPolarCoordinates(r, theta), "to_rect");
    }
}
