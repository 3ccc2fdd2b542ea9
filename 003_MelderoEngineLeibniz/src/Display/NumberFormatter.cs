using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Meldero.Engine.Leibniz.Display;

/// <summary>
/// One contiguous span of formatter output that shares a single rendering style
/// (normal, exponent styling, manual negative glyph).
/// </summary>
/// <param name="Text">The characters of this run.</param>
/// <param name="IsNegativeGlyph">
/// When <c>true</c>, the run belongs to a negative value or exponent and is drawn
/// with the <see cref="NumberFormatter.MinusGlyph"/> styling.
/// </param>
/// <param name="IsExponent">
/// When <c>true</c>, the renderer applies exponent styling to the run — set on the
/// SCI / ENG <c>× 10</c> trailers.
/// </param>
public sealed record FormattedRun(string Text, bool IsNegativeGlyph, bool IsExponent);

/// <summary>
/// Pure static helper that turns a <see cref="decimal"/> or arbitrary-precision
/// <see cref="BigInteger"/> into a list of <see cref="FormattedRun"/>s ready for
/// TMP rendering with exponent styling and the correct <c>−</c> glyph.
/// A <see cref="BigInteger"/> that fits into a <see cref="decimal"/> goes through the
/// decimal path; beyond that range it is always displayed as its full value (no decimal
/// exponent) regardless of <see cref="NumberFormatConfig.Mode"/>.
/// </summary>
public static class NumberFormatter
{
    /// <summary>The single Unicode minus glyph used for negative numbers (U+2212).</summary>
    public const char MinusGlyph = '−';

    // Cached on first read so the per-frame negative-sign rendering path doesn't
    // re-allocate a 1-char string each time it's drawn.
    private static readonly string MinusString = MinusGlyph.ToString();

    /// <summary>Format as a single plain string. Convenience wrapper; loses the per-run styling.</summary>
    public static string Format(decimal value, NumberFormatConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return JoinRuns(FormatRuns(value, config));
    }

    /// <summary>
    /// Format as <see cref="FormattedRun"/>s suitable for a TMP rich-text label.
    /// The renderer is responsible for applying exponent styling to runs whose
    /// <see cref="FormattedRun.IsExponent"/> is <c>true</c>, and the manual <c>−</c>
    /// glyph styling to runs whose <see cref="FormattedRun.IsNegativeGlyph"/> is <c>true</c>.
    /// </summary>
    /// <remarks>
    /// Each run is a contiguous span of characters that share the same rendering style;
    /// no run crosses a formatting boundary (e.g. between mantissa and the
    /// <c> × 10</c> trailer in SCI mode). Runs are in left-to-right reading order.
    /// </remarks>
    public static IReadOnlyList<FormattedRun> FormatRuns(decimal value, NumberFormatConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        // An undefined enum value throws here rather than falling back to a default mode.
        return config.Mode switch
        {
            DisplayMode.Fix => FormatFix(value, config),
            DisplayMode.Sci => FormatSci(value, config),
            DisplayMode.Eng => FormatEng(value, config),
            DisplayMode.Norm => FormatNorm(value, config),
            _ => throw new ArgumentOutOfRangeException(nameof(config), config.Mode, "Unknown DisplayMode."),
        };
    }

    /// <summary>
    /// Format a <see cref="BigInteger"/> as plain decimal text. When the value
    /// fits into a <see cref="decimal"/> (roughly ±7.9 × 10^28), it is funnelled
    /// through the existing <see cref="decimal"/> path so digit grouping, mode
    /// selection, and rounding stay consistent.
    /// Beyond that threshold the value is rendered digit-by-digit with the
    /// configured group separator — SCI / ENG / FIX / NORM mantissa-exponent
    /// rewriting is intentionally skipped because integers have no meaningful
    /// decimal exponent.
    /// </summary>
    public static string Format(BigInteger value, NumberFormatConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return JoinRuns(FormatRuns(value, config));
    }

    /// <summary>
    /// <see cref="BigInteger"/> counterpart of <see cref="FormatRuns(decimal, NumberFormatConfig)"/>.
    /// Values outside the <see cref="decimal"/> range yield a single non-exponent run (or two,
    /// for a negative value where the leading <see cref="MinusGlyph"/> is its own run),
    /// grouped via the configured <see cref="NumberFormatConfig.GroupSeparator"/> /
    /// <see cref="NumberFormatConfig.GroupSize"/> when <see cref="NumberFormatConfig.UseGroupSeparator"/> is set.
    /// </summary>
    public static IReadOnlyList<FormattedRun> FormatRuns(BigInteger value, NumberFormatConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Round-trip through decimal when the BigInteger fits — preserves the full
        // FIX / SCI / ENG / NORM machinery for normal-magnitude results.
        if (value >= (BigInteger)decimal.MinValue && value <= (BigInteger)decimal.MaxValue)
        {
            return FormatRuns((decimal)value, config);
        }

        return FormatBigIntegerRuns(value, config);
    }

    // ── FIX ────────────────────────────────────────────────────────────────
    private static IReadOnlyList<FormattedRun> FormatFix(decimal value, NumberFormatConfig config)
    {
        bool negative = value < 0m;
        decimal rounded = RoundDecimal(value, config.FixDigits, config.Rounding);
        // Rounding happens before the sign is removed, so directional modes such as Floor and
        // Ceiling act on the signed value.
        decimal abs = rounded < 0m ? -rounded : rounded;

        string body = FormatFixBody(abs, config.FixDigits, config);
        return BuildSignedRuns(negative, body);
    }

    private static string FormatFixBody(decimal abs, int decimals, NumberFormatConfig config)
    {
        // Split into integer + fractional parts using decimal arithmetic; this avoids
        // the 96-bit-to-Int64 truncation we'd hit just casting abs directly when the
        // value is huge (e.g. > 9.2e18).
        decimal intDecimal = decimal.Truncate(abs);
        decimal fraction = abs - intDecimal;

        string intPart = FormatIntegerPartDecimal(intDecimal, config);

        if (decimals == 0)
        {
            return intPart;
        }

        // Multiply the fractional part by 10^decimals and round toward zero so we
        // capture exactly the visible fixed-point digits without losing precision.
        decimal scale = PowerOf10(decimals);
        // The value was already rounded, so truncating here only turns the remaining fraction into
        // an integer. For example, 3.14 with 2 digits gives 0.14 × 100 = 14. The product stays
        // below 10^decimals, so it fits in a long while decimals is at most 18.
        long fracDigits = (long)decimal.Round(fraction * scale, MidpointRounding.ToZero);

        // Padding restores leading zeros that the integer conversion drops. For example, a
        // fraction of 0.05 with 2 digits becomes 5, which is then padded back to "05".
        string fracStr = fracDigits.ToString(CultureInfo.InvariantCulture).PadLeft(decimals, '0');
        return intPart + config.DecimalSeparator + fracStr;
    }

    // ── SCI ────────────────────────────────────────────────────────────────
    private static IReadOnlyList<FormattedRun> FormatSci(decimal value, NumberFormatConfig config)
    {
        // Zero has no defined log10 exponent, so it is answered before normalisation.
        if (value == 0m)
        {
            // Always 0, regardless of mode — no mantissa, no exponent.
            return new[] { new FormattedRun("0", IsNegativeGlyph: false, IsExponent: false) };
        }

        bool negative = value < 0m;
        decimal abs = negative ? -value : value;

        var (mantissa, exponent) = NormaliseToSci(abs);

        // Mantissa rounding: re-normalise if rounding pushed it past 10.
        decimal mantissaRounded = RoundDecimal(mantissa, GetSciMantissaDecimals(mantissa, config.Rounding), config.Rounding);
        // For example, a mantissa of 9.99 rounding to 10 becomes 1 with the exponent raised by
        // one. This keeps the mantissa in [1, 10).
        if (mantissaRounded >= 10m)
        {
            mantissaRounded /= 10m;
            exponent++;
        }

        string mantissaStr = FormatMantissaBody(mantissaRounded, config);
        return BuildScientificRuns(negative, mantissaStr, exponent, config);
    }

    // ── ENG ────────────────────────────────────────────────────────────────
    private static IReadOnlyList<FormattedRun> FormatEng(decimal value, NumberFormatConfig config)
    {
        if (value == 0m)
        {
            return new[] { new FormattedRun("0", IsNegativeGlyph: false, IsExponent: false) };
        }

        bool negative = value < 0m;
        decimal abs = negative ? -value : value;

        var (mantissa, exponent) = NormaliseToEng(abs);

        // Engineering mantissa range is [1, 1000); rounding can push it to 1000 → bump exponent.
        decimal mantissaRounded = RoundDecimal(mantissa, GetSciMantissaDecimals(mantissa, config.Rounding), config.Rounding);
        // For example, 999.9 rounding to 1000 becomes 1 with the exponent raised by 3. This keeps
        // the exponent a multiple of 3.
        if (mantissaRounded >= 1000m)
        {
            mantissaRounded /= 1000m;
            exponent += 3;
        }

        string mantissaStr = FormatMantissaBody(mantissaRounded, config);
        return BuildScientificRuns(negative, mantissaStr, exponent, config);
    }

    // ── NORM ───────────────────────────────────────────────────────────────
    private static IReadOnlyList<FormattedRun> FormatNorm(decimal value, NumberFormatConfig config)
    {
        if (value == 0m)
        {
            return new[] { new FormattedRun("0", IsNegativeGlyph: false, IsExponent: false) };
        }

        decimal abs = value < 0m ? -value : value;

        // Outside the NORM thresholds → SCI; otherwise natural decimals.
        bool useSci = abs < NumberFormatConfig.NormLowerThreshold || abs >= NumberFormatConfig.NormUpperThreshold;

        // This copy differs from the caller's config only in forcing HalfUp. As a result, NORM's
        // scientific fallback ignores the configured rounding mode.
        NumberFormatConfig sciConfig = new(
            DisplayMode.Norm,
            config.FixDigits,
            RoundingMode.HalfUp,
            config.DecimalSeparator,
            config.GroupSeparator,
            config.GroupSize,
            config.UseGroupSeparator);

        if (useSci)
        {
            // SCI branch — always rounds half-up, whatever the configured rounding.
            return FormatSci(value, sciConfig);
        }

        bool negative = value < 0m;
        // The natural-decimal branch also always rounds half-up, whatever config.Rounding says.
        decimal rounded = RoundDecimal(abs, GetNormDecimalPlaces(abs), RoundingMode.HalfUp);
        string body = FormatNormBody(rounded, config);
        return BuildSignedRuns(negative, body);
    }

    // ── NORM support ──────────────────────────────────────────────────────
    //
    // Decimal places are capped so that integer digits + decimal places ≤ 28,
    // and never exceed the places the value already carries. Trailing zeros are
    // stripped (so 1/2 = 0.5, not 0.5000000000); integer values show no decimal point.

    private static int GetNormDecimalPlaces(decimal abs)
    {
        // Integer digits = floor(log10(abs)) + 1 for abs >= 1, else just the leading "0."
        int intDigits = abs >= 1m
            ? (int)Math.Floor(Math.Log10((double)abs)) + 1
            : 1;
        // For example, abs = 123.456 has 3 integer digits, giving a target of 25 places and an
        // actual scale of 3, so 3 places are kept.
        int targetDecimals = Math.Max(0, 28 - intDigits); // 28 is decimal's practical mantissa capacity.
        int actualDecimals = GetActualDecimalPlaces(abs);
        return Math.Min(targetDecimals, actualDecimals);
    }

    private static int GetActualDecimalPlaces(decimal value)
    {
        // decimal scale lives in bits 16..20 of the GetBits array's [3] element.
        int[] bits = decimal.GetBits(value);
        // The scale is masked to five bits, and decimal keeps it in the range 0 to 28. For
        // example, 1.50m has scale 2, so it reports 2 places even though the last digit is zero.
        return (bits[3] >> 16) & 0x1F;
    }

    private static string FormatNormBody(decimal abs, NumberFormatConfig config)
    {
        decimal intPart = decimal.Truncate(abs);
        decimal fraction = abs - intPart;

        string intStr = FormatIntegerPartDecimal(intPart, config);
        // A whole value shows no decimal separator at all.
        if (fraction == 0m)
        {
            return intStr;
        }

        // Re-stringify and strip trailing zeros — decimal arithmetic preserves scale on
        // round-trip but trailing zeros should be gone (1/2 → "0.5").
        string fracStr = fraction.ToString(CultureInfo.InvariantCulture);
        int dot = fracStr.IndexOf('.');
        // The fraction is below 1, so its invariant text is "0.xxx". Only the digits after the dot
        // are kept, and their trailing zeros are stripped; for example, "0.500" becomes "5".
        string trimmed = dot >= 0 ? fracStr[(dot + 1)..].TrimEnd('0') : string.Empty;

        // If every fractional digit was a zero, no separator is emitted, so the output is never
        // something like "3.".
        return trimmed.Length == 0
            ? intStr
            : string.Concat(intStr, config.DecimalSeparator, trimmed);
    }

    // ── BigInteger rendering ─────────────────────────────────────────────
    //
    // Beyond the decimal range, we bypass the exponent rewriting and emit the
    // integer with its digits intact, applying the configured group separator.

    private static IReadOnlyList<FormattedRun> FormatBigIntegerRuns(BigInteger value, NumberFormatConfig config)
    {
        bool negative = value < BigInteger.Zero;
        BigInteger abs = negative ? -value : value;

        // The text is built from the absolute value, so it holds digits only. The sign is supplied
        // separately as its own run.
        string digits = abs.ToString(CultureInfo.InvariantCulture);
        string grouped = ApplyGrouping(digits, config);

        return BuildSignedRuns(negative, grouped);
    }

    // ── Rounding helpers ──────────────────────────────────────────────────

    /// <summary>
    /// Round a decimal value to <paramref name="decimals"/> fraction digits using the
    /// requested <paramref name="mode"/>.
    /// </summary>
    public static decimal RoundDecimal(decimal value, int decimals, RoundingMode mode)
    {
        // A negative digit count throws ArgumentOutOfRangeException before any rounding happens.
        ArgumentOutOfRangeException.ThrowIfNegative(decimals);

        return mode switch
        {
            RoundingMode.HalfUp => decimal.Round(value, decimals, MidpointRounding.AwayFromZero),
            RoundingMode.HalfEven => decimal.Round(value, decimals, MidpointRounding.ToEven),
            RoundingMode.HalfDown => RoundHalfTowardZero(value, decimals),
            RoundingMode.Up => RoundUp(value, decimals),
            RoundingMode.Down => decimal.Round(value, decimals, MidpointRounding.ToZero),
            RoundingMode.Ceiling => decimal.Round(value, decimals, MidpointRounding.ToPositiveInfinity),
            RoundingMode.Floor => decimal.Round(value, decimals, MidpointRounding.ToNegativeInfinity),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown RoundingMode."),
        };
    }

    private static decimal RoundHalfTowardZero(decimal value, int decimals)
    {
        if (value == 0m)
        {
            return 0m;
        }

        bool negative = value < 0m;
        decimal abs = negative ? -value : value;
        decimal scale = PowerOf10(decimals);

        decimal scaled = (abs - decimal.Truncate(abs)) * scale;
        decimal floored = Math.Floor(scaled);
        decimal fraction = scaled - floored;

        // Strict > 0.5 only — exact .5 rounds toward zero.
        decimal roundedAbs = decimal.Truncate(abs) + (fraction > 0.5m ? floored + 1m : floored) / scale;
        return negative ? -roundedAbs : roundedAbs;
    }

    private static decimal RoundUp(decimal value, int decimals)
    {
        if (value == 0m)
        {
            return 0m;
        }

        bool negative = value < 0m;
        decimal abs = negative ? -value : value;
        decimal scale = PowerOf10(decimals);

        decimal scaled = (abs - decimal.Truncate(abs)) * scale;
        decimal floored = Math.Floor(scaled);
        // An exact value is returned unchanged. Anything with a remainder moves away from zero;
        // for example, 2.21 at 1 decimal becomes 2.3, and -2.21 becomes -2.3.
        decimal roundedAbs = (scaled == floored ? abs : decimal.Truncate(abs) + (floored + 1m) / scale);

        return negative ? -roundedAbs : roundedAbs;
    }

    // ── Exponent normalisation ─────────────────────────────────────────────
    //
    // For abs != 0:  abs = mantissa * 10^exponent, where
    //   SCI: 1 <= mantissa < 10
    //   ENG: 1 <= mantissa < 1000 and exponent ≡ 0 (mod 3)

    /// <summary>Decompose <paramref name="abs"/> (non-zero) into [1, 10) × 10^exp.</summary>
    public static (decimal mantissa, int exponent) NormaliseToSci(decimal abs)
    {
        if (abs == 0m)
        {
            return (0m, 0);
        }

        // Estimate exponent from log10, then correct by ±1 to handle edge cases.
        int exp = (int)Math.Floor(Math.Log10((double)(double)abs));
        // The log10 is taken on a double, so the estimate can be off by one near powers of ten.
        // The two loops below correct this. A positive exponent divides here; a negative one is
        // handled by the multiply just below instead.
        decimal mantissa = abs / PowerOf10(Math.Abs(exp));
        if (exp < 0)
        {
            mantissa = abs * PowerOf10(-exp);
        }

        while (mantissa >= 10m) { mantissa /= 10m; exp++; }
        // The mantissa > 0 guard stops this loop from running forever. A zero input already
        // returns early above.
        while (mantissa < 1m && mantissa > 0m) { mantissa *= 10m; exp--; }

        return (mantissa, exp);
    }

    /// <summary>Decompose into [1, 1000) × 10^exp where exp ≡ 0 (mod 3).</summary>
    public static (decimal mantissa, int exponent) NormaliseToEng(decimal abs)
    {
        if (abs == 0m)
        {
            return (0m, 0);
        }

        (decimal m, int e) = NormaliseToSci(abs);

        // Round exponent down to nearest multiple of 3 (toward negative infinity),
        // then scale mantissa back up by the same factor.
        int engExp = e >= 0
            ? e - (e % 3)
            : e - (e % 3 + 3) % 3; // floor toward negative infinity

        // The remainder is always 0, 1 or 2, so the mantissa grows by at most 100 and stays in [1,
        // 1000). For example, e = 5 gives engExp 3 and remainder 2.
        int remainder = e - engExp;
        decimal engMant = m * PowerOf10(remainder);

        return (engMant, engExp);
    }

    // ── Helpers ────────────────────────────────────────────────────────────

    // Decimal places preserved in the mantissa after rounding: the mantissa keeps the
    // decimal type's intrinsic precision regardless of the rounding mode.
    private static int GetSciMantissaDecimals(decimal mantissa, RoundingMode _) =>
        GetActualDecimalPlaces(mantissa);

    private static string FormatMantissaBody(decimal mantissa, NumberFormatConfig config)
    {
        decimal intPart = decimal.Truncate(mantissa);
        decimal fraction = mantissa - intPart;

        // The mantissa is below 10 (SCI) or 1000 (ENG), so the cast to long cannot overflow.
        string intStr = ((long)intPart).ToString(CultureInfo.InvariantCulture);
        if (fraction == 0m)
        {
            return intStr;
        }

        // Round-trip through invariant formatting and trim trailing zeros, exactly
        // like NORM mode.
        string fracRaw = fraction.ToString(CultureInfo.InvariantCulture);
        int dot = fracRaw.IndexOf('.');
        string trimmed = dot >= 0 ? fracRaw[(dot + 1)..].TrimEnd('0') : string.Empty;

        return trimmed.Length == 0
            ? intStr
            : string.Concat(intStr, config.DecimalSeparator, trimmed);
    }

    /// <summary>
    /// Build the scientific-mode run sequence:
    ///   [− glyph?] mantissa  ' × 10' exponent-digits
    /// where a negative exponent starts with the <c>−</c> glyph inside its own run.
    /// </summary>
    private static IReadOnlyList<FormattedRun> BuildScientificRuns(bool negative, string mantissaStr, int exponent, NumberFormatConfig config)
    {
        var runs = new List<FormattedRun>(capacity: 4);

        if (negative)
        {
            runs.Add(new FormattedRun(MinusString, IsNegativeGlyph: true, IsExponent: false));
            runs.Add(new FormattedRun(mantissaStr, IsNegativeGlyph: true, IsExponent: false));
        }
        else
        {
            runs.Add(new FormattedRun(mantissaStr, IsNegativeGlyph: false, IsExponent: false));
        }

        // The " × 10" trailer carries the exponent styling.
        runs.Add(new FormattedRun(" × 10", IsNegativeGlyph: false, IsExponent: true));

        string exponentStr = exponent.ToString(CultureInfo.InvariantCulture);
        // The invariant exponent text starts with an ASCII hyphen when negative. Slicing from
        // index 1 drops that hyphen so the minus glyph can replace it; for example, "-3" becomes
        // "−3".
        if (exponent < 0)
        {
            // Replace the leading "-" with the minus glyph so exponents like
            // ×10−3 keep their minus glyph flush with the digits.
            exponentStr = MinusString + exponentStr[1..];
            // A negative exponent is flagged as a negative glyph rather than as an exponent. This
            // differs from the trailer run, which carries the exponent styling.
            runs.Add(new FormattedRun(exponentStr, IsNegativeGlyph: true, IsExponent: false));
        }
        else
        {
            runs.Add(new FormattedRun(exponentStr, IsNegativeGlyph: false, IsExponent: false));
        }

        return runs;
    }

    /// <summary>
    /// Format the integer part for FIX and NORM modes, applying the configured grouping.
    /// </summary>
    private static string FormatIntegerPartDecimal(decimal intPart, NumberFormatConfig config)
    {
        // ToString("F0") preserves the full 96-bit mantissa magnitude with no
        // scientific-notation switch, which keeps us correct for huge
        // values that don't fit in Int64.
        string raw = intPart.ToString("F0", CultureInfo.InvariantCulture);

        return config.UseGroupSeparator ? ApplyGrouping(raw, config) : raw;
    }

    private static string FormatIntegerPart(long intPart, NumberFormatConfig config)
    {
        string raw = intPart.ToString(CultureInfo.InvariantCulture);
        return config.UseGroupSeparator ? ApplyGrouping(raw, config) : raw;
    }

    private static string ApplyGrouping(string digits, NumberFormatConfig config)
    {
        int groupSize = config.GroupSize;
        // A non-positive group size, grouping turned off, or a string no longer than one group is
        // returned unchanged.
        if (!config.UseGroupSeparator || groupSize <= 0 || digits.Length <= groupSize)
        {
            return digits;
        }

        // The capacity is an estimate that assumes a one-character separator, which is one
        // character per group.
        var sb = new StringBuilder(digits.Length + (digits.Length / groupSize));

        // The leading group takes the leftover digits. For example, "1234567" with size 3 gives a
        // first group of 1, producing "1,234,567".
        int firstGroup = digits.Length % groupSize;
        if (firstGroup > 0)
        {
            sb.Append(digits, 0, firstGroup);
        }

        for (int i = firstGroup; i < digits.Length; i += groupSize)
        {
            // When the length is an exact multiple of the group size, firstGroup is 0 and the
            // builder is empty on the first pass. This check stops a separator from being written
            // before the first digit, so "123456" becomes "123,456".
            if (sb.Length > 0)
            {
                sb.Append(config.GroupSeparator);
            }
            sb.Append(digits, i, Math.Min(groupSize, digits.Length - i));
        }

        return sb.ToString();
    }

    private static decimal PowerOf10(int n)
    {
        // Zero and negative n both yield 1. The callers only need non-negative powers, and a
        // negative exponent is handled by multiplying instead of dividing.
        if (n <= 0)
        {
            return 1m;
        }

        decimal result = 1m;
        for (int i = 0; i < n; i++)
        {
            result *= 10m;
        }

        return result;
    }

    private static IReadOnlyList<FormattedRun> BuildSignedRuns(bool negative, string body)
    {
        if (negative)
        {
            return new[]
            {
                new FormattedRun(MinusString, IsNegativeGlyph: true, IsExponent: false),
                new FormattedRun(body,        IsNegativeGlyph: true, IsExponent: false),
            };
        }

        return new[]
        {
            new FormattedRun(body, IsNegativeGlyph: false, IsExponent: false),
        };
    }

    private static string JoinRuns(IReadOnlyList<FormattedRun> runs)
    {
        if (runs.Count == 0)
        {
            return string.Empty;
        }

        // A single run is returned directly without allocating a builder. This covers FIX, NORM
        // and positive big integers.
        if (runs.Count == 1)
        {
            return runs[0].Text;
        }

        var sb = new StringBuilder();
        foreach (FormattedRun run in runs)
        {
            sb.Append(run.Text);
        }

        return sb.ToString();
    }
}
