using System.Globalization;

namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// Decimal square root and trigonometry for the geometry kernel, so no figure passes through double.
/// </summary>
public static class GeoMath
{
    private const decimal Pi = 3.1415926535897932384626433833m;
    private const decimal TwoPi = 6.2831853071795864769252867666m;

    public static decimal Sqrt(decimal x)
    {
        if (x < 0m) throw new ArgumentOutOfRangeException(nameof(x), x, "square root of a negative number");
        if (x == 0m) return 0m;
        // A double estimate, then Newton steps in decimal up to full precision.
        var r = (decimal)Math.Sqrt((double)x);
        for (var i = 0; i < 4; i++)
        {
            var next = (r + x / r) / 2m;
            if (next == r) break;
            r = next;
        }
        return r;
    }

    public static decimal Sin(decimal x)
    {
        // Reduce to [-π, π], then sum the Taylor series until the terms vanish.
        x %= TwoPi;
        if (x > Pi) x -= TwoPi;
        else if (x < -Pi) x += TwoPi;
        decimal term = x, sum = x, x2 = x * x;
        for (var n = 1; term != 0m && n < 40; n++)
        {
            term = -term * x2 / ((2 * n) * (2 * n + 1));
            sum += term;
        }
        return sum;
    }

    public static decimal Cos(decimal x) => Sin(x + Pi / 2m);

    public static decimal Atan2(decimal y, decimal x)
    {
        if (y == 0m && x == 0m) return 0m;
        // One Newton step on sin(a)·x - cos(a)·y = 0 brings the double estimate to decimal precision.
        var a = (decimal)Math.Atan2((double)y, (double)x);
        var s = Sin(a);
        var c = Cos(a);
        var denominator = x * c + y * s;
        return denominator == 0m ? a : a + (y * c - x * s) / denominator;
    }

    /// <summary>Rounds to ten places and drops trailing zeros, in invariant culture.</summary>
    public static string Format(decimal value)
        => Math.Round(value, 10).ToString("0.##########", CultureInfo.InvariantCulture);
}
