using System.Globalization;
using System.Numerics;

namespace Meldero.Engine.Leibniz.Numeric;

/// <summary>
/// Deterministic <c>sig=N</c> expansion of an exact <see cref="BigRational"/> into the canonical
/// decimal-text form — <c>round-half-up</c> of the absolute value to <c>N</c> significant digits,
/// trailing zeros trimmed. Pure integer arithmetic, no floating point: the same number and digit
/// count give the byte-identical text on every machine.
/// </summary>
public static class RationalDecimalExpansion
{
    /// <summary>The D6.3 ceiling on <c>N</c>, and the precision of the <c>sig=max</c> tuning level.</summary>
    public const int MaxSignificantDigits = 64;

    /// <summary>
    /// Render <paramref name="value"/> to at most <paramref name="significantDigits"/> significant
    /// digits. Round-half-up is over the absolute value, then the sign is reapplied (so <c>-0.5</c>
    /// at <c>sig=1</c> gives <c>"-0.5"</c> and a rounded-to-zero result is <c>"0"</c> with no sign).
    /// </summary>
    public static string ToDecimalString(BigRational value, int significantDigits)
    {
        // Out-of-range digit counts are clamped rather than refused, so 0 or a negative gives one
        // digit and 100 gives 64.
        var digits = significantDigits < 1 ? 1
            : significantDigits > MaxSignificantDigits ? MaxSignificantDigits
            : significantDigits;

        var num = BigInteger.Abs(value.Numerator);
        var den = BigInteger.Abs(value.Denominator);

        // A zero denominator is answered as "0" rather than refused; zero numerator needs no shift
        // search.
        if (den.IsZero || num.IsZero)
        {
            return "0";
        }

        // The sign is read before the absolute values are used, so it is reapplied only after
        // rounding.
        bool negative = value.Sign < 0;

        // Pick the power-of-ten shift so the quotient is the rounded integer part plus `digits` digits.
        var intPart = num / den;
        int intPartDigits = intPart.IsZero ? 0 : CountDigits(intPart);

        int k;
        if (intPartDigits > 0)
        {
            // For 123.456 at sig=5, intPartDigits is 3 and k is 2, giving quotient 12346 and text
            // "123.46"; for a 7-digit integer part at sig=5, k is -2 and the divisor grows
            // instead.
            k = digits - intPartDigits;           // |value| ≈ intPart × 10^digits
        }
        else
        {
            // Count how many times ×10 is needed before the value reaches 1; for 0.00123, zeros is
            // 3.
            int zeros = 0;
            var probe = num;
            while (probe / den == BigInteger.Zero)
            {
                probe *= 10;
                zeros++;
            }

            // For 0.00123 at sig=2, k is 3 + 2 - 1 = 4, so 12.3 rounds to 12 and reads as
            // "0.0012".
            k = zeros + digits - 1;               // |value| ≈ num/den × 10^k
        }

        BigInteger n = num, d = den;
        if (k > 0)
        {
            n *= BigInteger.Pow(10, k);
        }
        else if (k < 0)
        {
            d *= BigInteger.Pow(10, -k);
        }

        // round-half-up of |value| × 10^k
        var quotient = BigInteger.DivRem(n, d, out var remainder);
        // Comparing twice the remainder with the divisor decides half-up without fractions; an
        // exact half rounds away from zero on the absolute value.
        if (remainder * 2 >= d)
        {
            quotient += BigInteger.One;
            // Rounding can carry into an extra digit (…999.99 → 1000…); drop it back down.
            if (CountDigits(quotient) > digits && k > 0)
            {
                // Only a positive shift is reduced: 9.99 at sig=2 becomes quotient 100, k 2, then
                // 10 and k 1, giving "10". With k ≤ 0 the extra digit stays and Compose pads it
                // with zeros.
                k--;
                quotient /= 10;
            }
        }

        return Compose(quotient, k, negative);
    }

    /// <summary>
    /// <c>quotient</c> is <c>round(|value| × 10^k)</c>, so <c>|value| = quotient × 10^-k</c>. Put the
    /// decimal point accordingly, trim trailing zeros, and apply the sign.
    /// </summary>
    private static string Compose(BigInteger quotient, int pointShift, bool negative)
    {
        var digitsText = quotient.ToString(CultureInfo.InvariantCulture);
        string body;

        // A non-positive shift means the digits are all integer digits, padded with -k zeros.
        if (pointShift <= 0)
        {
            // k == 0 cannot round to zero (the leading digit is exact), so this is an integer.
            body = pointShift == 0 ? digitsText : digitsText + new string('0', -pointShift);
        }
        else if (pointShift >= digitsText.Length)
        {
            // The quotient is shorter than the shift, so leading zeros fill the gap after the
            // point; quotient 12 with shift 4 gives "0.0012".
            body = "0." + new string('0', pointShift - digitsText.Length) + digitsText;
        }
        else
        {
            body = digitsText[..^pointShift] + "." + digitsText[^pointShift..];
        }

        // Only text with a point is trimmed, so integer zeros such as "1200" survive.
        if (body.Contains('.'))
        {
            body = body.TrimEnd('0');
            if (body.EndsWith('.'))
            {
                body = body[..^1];
            }
        }

        // Guards against an empty or bare-zero body so no "-0" is ever returned.
        if (body.Length == 0 || body == "0")
        {
            return "0";
        }

        return negative ? "-" + body : body;
    }

    private static int CountDigits(BigInteger value)
        => BigInteger.Abs(value).ToString(CultureInfo.InvariantCulture).Length;
}
