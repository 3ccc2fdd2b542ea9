
/*
 * Converts angles between degrees, radians and grads, between decimal degrees and
 * degree–minute–second triples, and between rectangular and polar coordinates. Each function reads
 * its arguments by position from the list, so the caller must supply enough of them. The scalar
 * conversions compute in double and pass the result to NumericValues.FromDouble along with the
 * function's name. The DMS pair computes in decimal and fails with a domain error on non-decimal
 * input. Pol and Rec take their angle unit from options.AngleMode through AngleModeSettings and
 * return a two-element bag.
 */
namespace Meldero.Engine.Leibniz.Numeric;

// Angle conversion family — deg2rad, rad2deg, deg2gra, gra2deg,
// rad2gra, gra2rad, dms2deg, deg2dms, pol, rec.
internal static class AngleConversions
{
    public const string Category = "angleconv";

    // 180/π — converting between degrees and radians.
    private const double DegPerRad = 180.0 / Math.PI;

    // 1° = 10/9 grad, 1 rad = 200/π grad.
    private const double GradPerDeg = 10.0 / 9.0;

    public static EngineResult<Value> Deg2Rad(IReadOnlyList<Value> args, NumericEvalOptions options) =>
        NumericValues.FromDouble(NumericValues.ToDouble(args[0]) / DegPerRad, "deg2rad");

    public static EngineResult<Value> Rad2Deg(IReadOnlyList<Value> args, NumericEvalOptions options) =>
        NumericValues.FromDouble(NumericValues.ToDouble(args[0]) * DegPerRad, "rad2deg");

    public static EngineResult<Value> Deg2Gra(IReadOnlyList<Value> args, NumericEvalOptions options) =>
        NumericValues.FromDouble(NumericValues.ToDouble(args[0]) * GradPerDeg, "deg2gra");

    public static EngineResult<Value> Gra2Deg(IReadOnlyList<Value> args, NumericEvalOptions options) =>
        NumericValues.FromDouble(NumericValues.ToDouble(args[0]) / GradPerDeg, "gra2deg");

    public static EngineResult<Value> Rad2Gra(IReadOnlyList<Value> args, NumericEvalOptions options) =>
        NumericValues.FromDouble(NumericValues.ToDouble(args[0]) * DegPerRad * GradPerDeg, "rad2gra");

    public static EngineResult<Value> Gra2Rad(IReadOnlyList<Value> args, NumericEvalOptions options) =>
        NumericValues.FromDouble(NumericValues.ToDouble(args[0]) / GradPerDeg / DegPerRad, "gra2rad");

    public static EngineResult<Value> Dms2Deg(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!NumericValues.TryToDecimal(args[0], out var d) ||
            !NumericValues.TryToDecimal(args[1], out var m) ||
            !NumericValues.TryToDecimal(args[2], out var s))
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("dms2deg", "non-Decimal argument"));
        }
        // The sign comes from d alone, and m and s are added to |d| as given. For example, (-12,
        // 30, 0) gives 12 + 0.5 = 12.5, which becomes -12.5.
        var abs = Math.Abs(d) + (m / 60m) + (s / 3600m);
        return EngineResult<Value>.Ok(Value.Decimal(d < decimal.Zero ? -abs : abs));
    }

    public static EngineResult<Value> Deg2Dms(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!NumericValues.TryToDecimal(args[0], out var deg))
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("deg2dms", NumericValues.Describe(args[0])));
        }
        // |θ| < 1e7 — arbitrary but comfortably large before precision drops.
        if (Math.Abs(deg) >= 10_000_000m)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("deg2dms", $"|{deg}| >= 1e7"));
        }
        var sign = deg < decimal.Zero;
        var abs = Math.Abs(deg);
        var whole = decimal.Truncate(abs);
        var rem1 = (abs - whole) * 60m;
        var minute = decimal.Truncate(rem1);
        var rem2 = (rem1 - minute) * 60m;
        var second = rem2;
        // Only the first non-zero leading component carries the sign, so -0.5 becomes [0, -30, 0]
        // and -12.5125 becomes [-12, 30, 45]. The second keeps whatever fraction is left after the
        // minute is truncated.
        var signed = sign ? -whole : whole;
        var signedMinute = sign && whole == decimal.Zero ? -minute : minute;
        var signedSecond = sign && whole == decimal.Zero && minute == decimal.Zero ? -second : second;
        return EngineResult<Value>.Ok(Value.Bag(new List<Value>
        {
            Value.Decimal(signed), Value.Decimal(signedMinute), Value.Decimal(signedSecond),
        }));
    }

    public static EngineResult<Value> Pol(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        var x = NumericValues.ToDouble(args[0]);
        var y = NumericValues.ToDouble(args[1]);
        var r = Math.Sqrt((x * x) + (y * y));
        // Atan2 gives radians in (-π, π] even when x ≤ 0, and FromRadians turns them into the
        // current angle mode. For example, x = 0 and y = 1 give r = 1 and π/2 radians.
        var theta = AngleModeSettings.FromRadians(Math.Atan2(y, x), options.AngleMode);
        // Return a bag [r, θ].
        var rResult = NumericValues.FromDouble(r, "pol");
        // r is converted and checked before θ, so when both would fail the caller gets r's error.
        if (!rResult.IsSuccess)
        {
            return rResult;
        }
        var thetaResult = NumericValues.FromDouble(theta, "pol");
        if (!thetaResult.IsSuccess)
        {
            return thetaResult;
        }
        return EngineResult<Value>.Ok(Value.Bag(new List<Value> { rResult.Value!, thetaResult.Value! }));
    }

    public static EngineResult<Value> Rec(IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        var r = NumericValues.ToDouble(args[0]);
        // θ is read in the current angle mode and turned into radians before the cosine and sine,
        // so r = 2 with a right angle gives about (0, 2).
        var theta = AngleModeSettings.ToRadians(NumericValues.ToDouble(args[1]), options.AngleMode);
        var x = r * Math.Cos(theta);
        var y = r * Math.Sin(theta);
        var xResult = NumericValues.FromDouble(x, "rec");
        if (!xResult.IsSuccess)
        {
            return xResult;
        }
        var yResult = NumericValues.FromDouble(y, "rec");
        if (!yResult.IsSuccess)
        {
            return yResult;
        }
        return EngineResult<Value>.Ok(Value.Bag(new List<Value> { xResult.Value!, yResult.Value! }));
    }
}
