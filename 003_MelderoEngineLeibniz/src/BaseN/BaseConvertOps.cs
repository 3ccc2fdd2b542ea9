/*
 * Each public factory either returns a BaseNFunction closure bound to a WordSizeConfig or is
 * itself a function over character codes. Every function reads its single argument from args[0]
 * through BaseNValues and reports failure as an EngineResult rather than throwing. Radix output
 * masks the value to the word and prints those bits unsigned in uppercase, so negative values show
 * their two's-complement pattern. Radix input accumulates digits within the mask, and Truncate
 * then turns the pattern back into a word. Decimal text instead follows cfg.Signed on output and
 * cfg.InRange on input.
 */
namespace Meldero.Engine.Leibniz.BaseN;

/// <summary>
/// Base conversions: a word to hex/oct/bin/dec text and back, and character codes.
/// Text output is the word's two's-complement bit pattern at the configured word size.
/// </summary>
internal static class BaseConvertOps
{
    public static BaseNFunction ToHex(WordSizeConfig cfg) => args => ToBase(args, "to_hex", 16, cfg);

    public static BaseNFunction ToOct(WordSizeConfig cfg) => args => ToBase(args, "to_oct", 8, cfg);

    public static BaseNFunction ToBin(WordSizeConfig cfg) => args => ToBase(args, "to_bin", 2, cfg);

    /// <summary>Decimal text of the word, signed or unsigned as configured.</summary>
    public static BaseNFunction ToDec(WordSizeConfig cfg) =>
        args =>
        {
            if (!BaseNValues.TryReadInt(args[0], "to_dec", "value", out var v, out var err))
                return EngineResult<Value>.Fail(err!);
            // For unsigned words the masked bits are printed; with a Mask of 0xFF, a word holding
            // -1 prints as "255".
            var word = cfg.Truncate(v);
            var text = cfg.Signed ? word.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : ((ulong)word & cfg.Mask).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return EngineResult<Value>.Ok(BaseNValues.TextValue(text));
        };

    public static BaseNFunction FromHex(WordSizeConfig cfg) => args => FromBase(args, "from_hex", 16, cfg);

    public static BaseNFunction FromOct(WordSizeConfig cfg) => args => FromBase(args, "from_oct", 8, cfg);

    public static BaseNFunction FromBin(WordSizeConfig cfg) => args => FromBase(args, "from_bin", 2, cfg);

    public static BaseNFunction FromDec(WordSizeConfig cfg) =>
        args =>
        {
            if (!BaseNValues.TryReadText(args[0], "from_dec", "text", out var text, out var err))
                return EngineResult<Value>.Fail(err!);
            // After trimming, only an optional leading sign and digits parse, with no separators
            // or decimal point. A parsed value outside cfg.InRange fails with the same domain
            // error as unparsable text.
            if (!long.TryParse(text.Trim(), System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) || !cfg.InRange(v))
                return EngineResult<Value>.Fail(BaseNErrors.Domain("from_dec", $"'{text}' is not a decimal integer within the word"));
            return EngineResult<Value>.Ok(BaseNValues.IntValue(v));
        };

    /// <summary>The character with the given Unicode code point.</summary>
    public static EngineResult<Value> ToChar(IReadOnlyList<Value> args)
    {
        if (!BaseNValues.TryReadInt(args[0], "to_char", "code", out var code, out var err))
            return EngineResult<Value>.Fail(err!);
        // Rejects negative values, values above U+10FFFF and the surrogate block U+D800–U+DFFF,
        // all of which ConvertFromUtf32 would throw on.
        if (code < 0 || code > 0x10FFFF || (code >= 0xD800 && code <= 0xDFFF))
            return EngineResult<Value>.Fail(BaseNErrors.Domain("to_char", $"{code} is not a Unicode scalar value"));
        return EngineResult<Value>.Ok(BaseNValues.TextValue(char.ConvertFromUtf32((int)code)));
    }

    /// <summary>The Unicode code point of a one-character text.</summary>
    public static EngineResult<Value> FromChar(IReadOnlyList<Value> args)
    {
        if (!BaseNValues.TryReadText(args[0], "from_char", "text", out var text, out var err))
            return EngineResult<Value>.Fail(err!);
        // Accepts one BMP char that is not a lone surrogate, or exactly one surrogate pair. For
        // example, "A" gives 65, and a pair gives its code point above 0xFFFF.
        var single = (text.Length == 1 && !char.IsSurrogate(text[0]))
            || (text.Length == 2 && char.IsSurrogatePair(text[0], text[1]));
        if (!single)
            return EngineResult<Value>.Fail(BaseNErrors.Domain("from_char", $"'{text}' is not a single character"));
        return EngineResult<Value>.Ok(BaseNValues.IntValue(char.ConvertToUtf32(text, 0)));
    }

    private static EngineResult<Value> ToBase(IReadOnlyList<Value> args, string fn, int radix, WordSizeConfig cfg)
    {
        if (!BaseNValues.TryReadInt(args[0], fn, "value", out var v, out var err))
            return EngineResult<Value>.Fail(err!);
        // With a Mask of 0xFF, v = -1 becomes bits 255, and to_hex yields "FF". Convert.ToString
        // with radix 2, 8 or 16 prints the bits of the long.
        var bits = (long)((ulong)v & cfg.Mask);
        return EngineResult<Value>.Ok(BaseNValues.TextValue(Convert.ToString(bits, radix).ToUpperInvariant()));
    }

    /// <summary>Reads the digits as a bit pattern of the word, so "FF" in signed 8-bit is -1.</summary>
    private static EngineResult<Value> FromBase(IReadOnlyList<Value> args, string fn, int radix, WordSizeConfig cfg)
    {
        if (!BaseNValues.TryReadText(args[0], fn, "text", out var text, out var err))
            return EngineResult<Value>.Fail(err!);
        var digits = text.Trim();
        ulong acc = 0;
        foreach (var c in digits)
        {
            // Digits map to 0–9 and ASCII letters to 10–35; any other character gets radix itself,
            // so the next check rejects it. For example, 'G' in hex is 16 and fails.
            var d = char.IsAsciiDigit(c) ? c - '0' : char.IsAsciiLetter(c) ? char.ToUpperInvariant(c) - 'A' + 10 : radix;
            // Checks before multiplying that acc*radix + d stays within Mask, so the ulong never
            // wraps. With a Mask of 0xFF and radix 16, "FF" gives acc = 255, and any further digit
            // fails because 255 exceeds (255 - d) / 16.
            if (d >= radix || acc > (cfg.Mask - (ulong)d) / (ulong)radix)
                return EngineResult<Value>.Fail(BaseNErrors.Domain(fn, $"'{text}' is not a base-{radix} number within the word"));
            acc = acc * (ulong)radix + (ulong)d;
        }
        // Empty or whitespace-only text never enters the loop, so it is caught here instead.
        if (digits.Length == 0)
            return EngineResult<Value>.Fail(BaseNErrors.Domain(fn, "empty text"));
        return EngineResult<Value>.Ok(BaseNValues.IntValue(cfg.Truncate((long)acc)));
    }
}
