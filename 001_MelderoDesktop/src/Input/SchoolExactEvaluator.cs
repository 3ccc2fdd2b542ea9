using System.Globalization;
using System.Numerics;

namespace Meldero.Desktop.Input;

/// <summary>
/// Finds the exact form of a decimal result: a fraction p/q or a surd c√r with small terms,
/// for the S⇔D key. A value with no such form has none.
/// </summary>
public sealed class SchoolExactEvaluator
{
    private const int MaxDenominator = 10000;
    private const int MaxRadicand = 1000;

    public string? TryExactText(decimal value)
    {
        if (TryFraction(value, out var p, out var q))
            return q == 1 ? p.ToString(CultureInfo.InvariantCulture) : Sign(p) + BigInteger.Abs(p).ToString(CultureInfo.InvariantCulture) + "/" + q.ToString(CultureInfo.InvariantCulture);
        // c√r: the square is a whole number c²·r.
        var square = value * value;
        if (value != 0m && TryFraction(square, out var sp, out var sq) && sq == 1 && sp <= MaxRadicand * 100)
        {
            var n = (int)sp;
            var c = 1;
            for (var k = (int)Math.Sqrt(n); k > 1; k--)
                if (n % (k * k) == 0) { c = k; break; }
            var r = n / (c * c);
            if (r > 1)
                return Sign(value < 0 ? -1 : 1) + (c == 1 ? string.Empty : c.ToString(CultureInfo.InvariantCulture)) + "√" + r.ToString(CultureInfo.InvariantCulture);
        }
        return null;
    }

    private static string Sign(BigInteger p) => p.Sign < 0 ? "−" : string.Empty;

    /// <summary>Continued fractions: the first convergent that repeats the value to 20 places.</summary>
    private static bool TryFraction(decimal value, out BigInteger p, out BigInteger q)
    {
        BigInteger p0 = 0, q0 = 1, p1 = 1, q1 = 0;
        var x = Math.Abs(value);
        p = q = 0;
        for (var i = 0; i < 30; i++)
        {
            var a = decimal.Floor(x);
            var ai = new BigInteger(a);
            (p0, p1) = (p1, ai * p1 + p0);
            (q0, q1) = (q1, ai * q1 + q0);
            if (q1 > MaxDenominator)
                return false;
            if (Math.Abs((decimal)p1 / (decimal)q1 - Math.Abs(value)) < 1e-20m)
            {
                p = value < 0 ? -p1 : p1;
                q = q1;
                return true;
            }
            var frac = x - a;
            if (frac == 0m)
                return false;
            x = 1m / frac;
        }
        return false;
    }
}
