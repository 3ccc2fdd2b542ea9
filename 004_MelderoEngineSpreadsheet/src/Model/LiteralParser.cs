using System.Globalization;
using System.Numerics;
using System.Text;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Spreadsheet.Model;

// The literal grammar used by CellContent.FromRawInput (reading typed
// cell input). A literal parses only into an exact engine Value:
// BigInteger, bit-exact BigRational, or exact Decimal.
internal static class LiteralParser
{
    // Accepted forms, tried in order: `n/d` (bit-exact rational; d ≠ 0),
    // integer (BigInteger), plain sign/digit/dot numeral (exact
    // Decimal, round-tripping). On success `value` carries the parsed
    // value; on failure `error` names why. Exponent forms and
    // non-numeric tokens are rejected.
    public static bool TryParseLiteral(string raw, out Value value, out string? error)
    {
        value = default;
        error = null;
        if (string.IsNullOrWhiteSpace(raw))
        {
            error = "Empty literal.";
            return false;
        }

        // Surrounding whitespace is ignored for parsing, while ConstantContent keeps the untrimmed
        // raw text.
        var trimmed = raw.Trim();

        // Rational: <n>/<d>. Split on the first '/'; both sides must
        // be integer tokens.
        var slash = trimmed.IndexOf('/');
        if (slash >= 0)
        {
            // A second slash, as in `1/2/3`, is rejected before any integer check.
            if (trimmed.IndexOf('/', slash + 1) >= 0)
            {
                error = $"'{trimmed}' has more than one '/'.";
                return false;
            }
            // Spaces around the slash are allowed, so `1 / 3` parses like `1/3`.
            var numStr = trimmed[..slash].Trim();
            var denStr = trimmed[(slash + 1)..].Trim();
            if (!IsIntegerToken(numStr) || !IsIntegerToken(denStr))
            {
                error = $"'{trimmed}' is not an integer/integer rational literal.";
                return false;
            }
            // Zero denominator is a parse failure, not a runtime
            // division-by-zero.
            if (BigInteger.Parse(denStr, CultureInfo.InvariantCulture).IsZero)
            {
                error = $"'{trimmed}' has a zero denominator.";
                return false;
            }
            value = Value.Rational(BigRational.Parse(trimmed));
            return true;
        }

        // Integers are tried before decimal so `42` becomes a BigInteger, not a decimal with
        // unbounded range loss.
        if (IsIntegerToken(trimmed))
        {
            value = Value.BigInteger(BigInteger.Parse(trimmed, CultureInfo.InvariantCulture));
            return true;
        }

        // Only a leading sign and a dot are allowed: no exponent, thousands separator or
        // surrounding whitespace beyond the trim above.
        if (decimal.TryParse(trimmed, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsedDecimal))
        {
            // A numeral with more significant digits than the exact
            // decimal can hold would silently round — refused rather
            // than rounded. Exactness is checked by comparing
            // normalized digit strings, not decimal equality.
            if (!RoundTripsExactly(trimmed, parsedDecimal))
            {
                error = $"'{trimmed}' has more significant digits than the engine's exact decimal can hold without rounding.";
                return false;
            }
            value = Value.Decimal(parsedDecimal);
            return true;
        }

        // Non-numeric: surface a clear "not literal" error rather than
        // throwing.
        error = $"'{trimmed}' is not a plain numeric literal (deferred to the formula parser).";
        return false;
    }

    // Significant-digit exactness: the numeral's significant digits
    // (integer and fraction concatenated, sign and radix point
    // dropped, leading/trailing zeros stripped) must equal the
    // decimal's digit string, or the exact decimal cannot hold the
    // literal and accepting it would silently round.
    private static bool RoundTripsExactly(string token, decimal parsed)
    {
        var typed = SignificantDigits(token);
        // Invariant culture keeps `.` as the radix point, so the digit comparison does not depend
        // on host culture.
        var stored = SignificantDigits(parsed.ToString(CultureInfo.InvariantCulture));
        return string.Equals(typed, stored, StringComparison.Ordinal);
    }

    private static string SignificantDigits(string numeric)
    {
        var combined = new StringBuilder(numeric.Length);
        foreach (var c in numeric)
            if (char.IsAsciiDigit(c)) combined.Append(c);
        var start = 0;
        while (start < combined.Length && combined[start] == '0') start++;
        var end = combined.Length;
        while (end > start && combined[end - 1] == '0') end--;
        // An all-zero numeral reduces to the empty string on both sides, so zero still
        // round-trips.
        return combined.ToString(start, end - start);
    }

    // Sign? Digit+ — no exponent, no decimal point, no internal
    // separators.
    private static bool IsIntegerToken(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var idx = 0;
        if (text[0] == '+' || text[0] == '-') idx = 1;
        // A bare sign with no digits is not an integer.
        if (idx == text.Length) return false;
        for (var i = idx; i < text.Length; i++)
            if (!char.IsAsciiDigit(text[i])) return false;
        return true;
    }
}
