using System.Runtime.CompilerServices;

namespace Meldero.Engine.Leibniz.BaseN;

/// <summary>
/// Canonical BaseN word size, matching the TI-68's four integer word widths.
/// Each value is the bit-width of the word.
/// </summary>
public enum WordSize
{
    /// <summary>8-bit word.</summary>
    W8  = 8,
    /// <summary>16-bit word.</summary>
    W16 = 16,
    /// <summary>32-bit word (default).</summary>
    W32 = 32,
    /// <summary>64-bit word.</summary>
    W64 = 64,
}

/// <summary>
/// A BaseN radix supported by the converter.
/// </summary>
public enum BaseNRadix
{
    /// <summary>Decimal (base 10).</summary>
    Dec,
    /// <summary>Hexadecimal (base 16).</summary>
    Hex,
    /// <summary>Octal (base 8).</summary>
    Oct,
    /// <summary>Binary (base 2).</summary>
    Bin,
}

/// <summary>
/// Configuration for base-N operations: the word size in bits and whether
/// to treat values as signed (two's-complement) or unsigned (default signed).
/// </summary>
public sealed class WordSizeConfig
{
    /// <summary>Bit-width of the word (8, 16, 32, or 64).</summary>
    public WordSize WordSize { get; }

    /// <summary>Bit-width as an integer, equal to the word size ordinal value.</summary>
    public int WordSizeBits => WordSizeToBits(WordSize);

    /// <summary>
    /// If <b>true</b>, the word is interpreted as a signed two's-complement value
    /// (default). If <b>false</b> it is treated as unsigned (range &lsaquo;0, 2^bits&rsaquo;).
    /// </summary>
    public bool Signed { get; }

    /// <summary>Creates a word-size configuration, signed by default.</summary>
    public WordSizeConfig(WordSize wordSize, bool signed = true)
    {
        // The word size is not validated here; an undefined WordSize fails later in Mask or
        // WordSizeToBits.
        WordSize = wordSize;
        Signed = signed;
    }

    /// <summary>
    /// Bitmask with all bits set for this word size.
    /// For a 32-bit word, this is <c>0xFFFFFFFF</c>.
    /// </summary>
    public ulong Mask => WordSize switch
    {
        WordSize.W8  => 0xFFUL,
        WordSize.W16 => 0xFFFFUL,
        WordSize.W32 => 0xFFFFFFFFUL,
        WordSize.W64 => ulong.MaxValue,
        _ => throw new InvalidOperationException($"Unsupported word size: {WordSize}"),
    };

    /// <summary>Word size to bit-width.</summary>
    public static int WordSizeToBits(WordSize ws) => ws switch
    {
        WordSize.W8  => 8,
        WordSize.W16 => 16,
        WordSize.W32 => 32,
        WordSize.W64 => 64,
        _ => throw new InvalidOperationException($"Unsupported word size: {ws}"),
    };

    /// <summary>
    /// Masks and optionally sign-extends <paramref name="value"/> to fit within
    /// this word size. For a signed 32-bit word, bit 31 is treated as the sign bit.
    /// </summary>
    public long Truncate(long value)
    {
        // Keeps only the low WordSizeBits bits. In signed 8-bit, 200 (0xC8) has bit 7 set and
        // becomes -56.
        var unsigned = (ulong)value & Mask;
        if (Signed)
        {
            var signBit = WordSizeBits - 1;
            // In unsigned mode this block is skipped, so a 64-bit unsigned value above
            // long.MaxValue comes back as a negative long.
            if ((unsigned & ((ulong)1 << signBit)) != 0)
                unsigned |= ~Mask; // sign-extend
        }
        return (long)unsigned;
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="value"/> fits within this word size.
    /// For a signed 32-bit word: <c>-2^31 &lsaquo;= value &lsaquo;= 2^31 - 1</c>.
    /// </summary>
    public bool InRange(long value)
    {
        if (Signed)
        {
            // For a signed 8-bit word, min is -128 and max is 127.
            var min = -(1L << (WordSizeBits - 1));
            var max = (1L << (WordSizeBits - 1)) - 1;
            return value >= min && value <= max;
        }
        // Negative values are never in range in unsigned mode, even when their masked bits would
        // fit.
        return value >= 0 && (ulong)value <= Mask;
    }

    /// <summary>Default word-size configuration: signed 32-bit.</summary>
    public static readonly WordSizeConfig Default = new(WordSize.W32);
}
