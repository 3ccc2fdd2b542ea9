using System.Runtime.CompilerServices;

namespace Meldero.Engine.Leibniz.BaseN;

/// <summary>
/// Closed set of binary bitwise operations supported by the BaseN module.
/// </summary>
public enum BaseNBinaryOp
{
    And,
    Or,
    Xor,
    Nand,
    Nor,
    Xnor,
    Shl,
    Shr,
    Sar,
    Rol,
    Ror,
}

/// <summary>
/// Internal helpers for binary bitwise operations on <see cref="Value"/> arguments.
/// </summary>
internal static class BitwiseOps
{
    // ---- And/Or/Xor/Nand/Nor/Xnor (two-operand) ------------------------------

    /// <summary>Bitwise AND of two numeric values, masked to word size.</summary>
    public static BaseNFunction And(WordSizeConfig cfg) =>
        args =>
        {
            // Operands are read unmasked; masking applies only to the result through Ok.
            if (!ReadTwo(args, "AND", cfg, out var a, out var b, out var err))
                return EngineResult<Value>.Fail(err!);
            return Ok(a & b, cfg);
        };

    /// <summary>Bitwise OR of two numeric values, masked to word size.</summary>
    public static BaseNFunction Or(WordSizeConfig cfg) =>
        args =>
        {
            if (!ReadTwo(args, "OR", cfg, out var a, out var b, out var err))
                return EngineResult<Value>.Fail(err!);
            return Ok(a | b, cfg);
        };

    /// <summary>Bitwise XOR of two numeric values, masked to word size.</summary>
    public static BaseNFunction Xor(WordSizeConfig cfg) =>
        args =>
        {
            if (!ReadTwo(args, "XOR", cfg, out var a, out var b, out var err))
                return EngineResult<Value>.Fail(err!);
            return Ok(a ^ b, cfg);
        };

    /// <summary>Bitwise NAND of two numeric values, masked to word size.</summary>
    public static BaseNFunction Nand(WordSizeConfig cfg) =>
        args =>
        {
            if (!ReadTwo(args, "NAND", cfg, out var a, out var b, out var err))
                return EngineResult<Value>.Fail(err!);
            // The complement also sets the bits above the word; Ok masks them away. In signed
            // 8-bit, NAND(0xFF, 0xFF) gives 0.
            return Ok(~(a & b), cfg);
        };

    /// <summary>Bitwise NOR of two numeric values, masked to word size.</summary>
    public static BaseNFunction Nor(WordSizeConfig cfg) =>
        args =>
        {
            if (!ReadTwo(args, "NOR", cfg, out var a, out var b, out var err))
                return EngineResult<Value>.Fail(err!);
            return Ok(~(a | b), cfg);
        };

    /// <summary>Bitwise XNOR of two numeric values, masked to word size.</summary>
    public static BaseNFunction Xnor(WordSizeConfig cfg) =>
        args =>
        {
            if (!ReadTwo(args, "XNOR", cfg, out var a, out var b, out var err))
                return EngineResult<Value>.Fail(err!);
            return Ok(~(a ^ b), cfg);
        };

    /// <summary>Bitwise NOT (one's complement) of a value, masked to word size.</summary>
    public static BaseNFunction Not(WordSizeConfig cfg) =>
        args =>
        {
            if (!ReadOne(args, "NOT", cfg, out var a, out var err))
                return EngineResult<Value>.Fail(err!);
            return Ok(~a, cfg);
        };

    /// <summary>Two's-complement negation of a value, masked to word size.</summary>
    public static BaseNFunction Neg(WordSizeConfig cfg) =>
        args =>
        {
            if (!ReadOne(args, "NEG", cfg, out var a, out var err))
                return EngineResult<Value>.Fail(err!);
            // Negating long.MinValue wraps to itself; Ok then truncates it to the word like any
            // other value.
            return Ok(-a, cfg);
        };

    // ---- shifts / rotates (value, count) -----------------------------------

    /// <summary>Logical left shift; negative shift count is an error.</summary>
    public static BaseNFunction Shl(WordSizeConfig cfg) =>
        args =>
        {
            if (!ReadShift(args, "SHL", cfg, out var a, out var count, out var err))
                return EngineResult<Value>.Fail(err!);
            // Bits shifted past the word width are discarded by Ok. In 8-bit, SHL(0x81, 1) gives
            // 0x02.
            return Ok(a << count, cfg);
        };

    /// <summary>Logical right shift (zero-extend); negative shift count is an error.</summary>
    public static BaseNFunction Shr(WordSizeConfig cfg) =>
        args =>
        {
            if (!ReadShift(args, "SHR", cfg, out var a, out var count, out var err))
                return EngineResult<Value>.Fail(err!);
            // Masking first clears the sign-extended high bits, so zeros are shifted in. In signed
            // 8-bit, SHR(-1, 1) gives 0x7F, which is 127.
            return Ok((a & (long)cfg.Mask) >>> count, cfg);
        };

    /// <summary>Arithmetic right shift (sign-extend); negative shift count is an error.</summary>
    public static BaseNFunction Sar(WordSizeConfig cfg) =>
        args =>
        {
            if (!ReadShift(args, "SAR", cfg, out var a, out var count, out var err))
                return EngineResult<Value>.Fail(err!);
            // Truncate sign-extends first, so >> copies the word's own sign bit. In unsigned mode
            // nothing is extended, and the result matches SHR.
            return Ok(cfg.Truncate(a) >> count, cfg);
        };

    /// <summary>Bit rotate-left by count within the word; negative count is an error.</summary>
    public static BaseNFunction Rol(WordSizeConfig cfg) =>
        args =>
        {
            if (!ReadShift(args, "ROL", cfg, out var a, out var count, out var err))
                return EngineResult<Value>.Fail(err!);
            // With a zero count the value is only truncated to the word, and the bits - count
            // shift is skipped.
            if (count == 0) return Ok(a, cfg);
            var bits = cfg.WordSizeBits;
            // Masking makes the bits wrapped around from the top come from inside the word. In
            // 8-bit, ROL(0x81, 1) gives 0x103, masked to 0x03.
            var ua = (ulong)a & cfg.Mask;
            return Ok((((long)ua << count) | ((long)ua >>> (bits - count))) & (long)cfg.Mask, cfg);
        };

    /// <summary>Bit rotate-right by count within the word; negative count is an error.</summary>
    public static BaseNFunction Ror(WordSizeConfig cfg) =>
        args =>
        {
            if (!ReadShift(args, "ROR", cfg, out var a, out var count, out var err))
                return EngineResult<Value>.Fail(err!);
            if (count == 0) return Ok(a, cfg);
            var bits = cfg.WordSizeBits;
            var ua = (ulong)a & cfg.Mask;
            // ROR(0x81, 1) in 8-bit gives 0x40 | 0x80 = 0xC0, which signed 8-bit truncation turns
            // into -64.
            return Ok((((long)ua >>> count) | ((long)ua << (bits - count))) & (long)cfg.Mask, cfg);
        };

    // ---- bit helpers (value, position) -------------------------------------

    /// <summary>Returns true if the checked bit is set, false otherwise.</summary>
    public static BaseNFunction BitTest(WordSizeConfig cfg) =>
        args =>
        {
            if (!BaseNValues.TryReadInt(args[0], "bit_test", "value", out var a, out var err))
                return EngineResult<Value>.Fail(err!);
            if (!BaseNValues.TryReadInt(args[1], "bit_test", "position", out var pos, out err))
                return EngineResult<Value>.Fail(err!);
            // Positions are zero-based and must be less than the word width. In a 32-bit word,
            // position 32 is a domain error.
            if (pos < 0 || pos >= cfg.WordSizeBits)
                return EngineResult<Value>.Fail(BaseNErrors.Domain(
                    "bit_test", $"position {pos} is outside [0, {cfg.WordSizeBits})"));
            // The result is Bool, not a word, so it is not passed through Ok.
            return EngineResult<Value>.Ok(BaseNValues.BoolValue((a & (1L << (int)pos)) != 0));
        };

    /// <summary>Sets the bit at the given position, returns the new word.</summary>
    public static BaseNFunction BitSet(WordSizeConfig cfg) =>
        args =>
        {
            if (!BaseNValues.TryReadInt(args[0], "bit_set", "value", out var a, out var err))
                return EngineResult<Value>.Fail(err!);
            if (!BaseNValues.TryReadInt(args[1], "bit_set", "position", out var pos, out err))
                return EngineResult<Value>.Fail(err!);
            if (pos < 0 || pos >= cfg.WordSizeBits)
                return EngineResult<Value>.Fail(BaseNErrors.Domain(
                    "bit_set", $"position {pos} is outside [0, {cfg.WordSizeBits})"));
            // The new word is truncated. In signed 8-bit, setting bit 7 of 0 gives -128.
            return Ok(a | (1L << (int)pos), cfg);
        };

    /// <summary>Clears the bit at the given position, returns the new word.</summary>
    public static BaseNFunction BitClear(WordSizeConfig cfg) =>
        args =>
        {
            if (!BaseNValues.TryReadInt(args[0], "bit_clear", "value", out var a, out var err))
                return EngineResult<Value>.Fail(err!);
            if (!BaseNValues.TryReadInt(args[1], "bit_clear", "position", out var pos, out err))
                return EngineResult<Value>.Fail(err!);
            if (pos < 0 || pos >= cfg.WordSizeBits)
                return EngineResult<Value>.Fail(BaseNErrors.Domain(
                    "bit_clear", $"position {pos} is outside [0, {cfg.WordSizeBits})"));
            return Ok(a & ~(1L << (int)pos), cfg);
        };

    /// <summary>Toggles the bit at the given position, returns the new word.</summary>
    public static BaseNFunction BitToggle(WordSizeConfig cfg) =>
        args =>
        {
            if (!BaseNValues.TryReadInt(args[0], "bit_toggle", "value", out var a, out var err))
                return EngineResult<Value>.Fail(err!);
            if (!BaseNValues.TryReadInt(args[1], "bit_toggle", "position", out var pos, out err))
                return EngineResult<Value>.Fail(err!);
            if (pos < 0 || pos >= cfg.WordSizeBits)
                return EngineResult<Value>.Fail(BaseNErrors.Domain(
                    "bit_toggle", $"position {pos} is outside [0, {cfg.WordSizeBits})"));
            return Ok(a ^ (1L << (int)pos), cfg);
        };

    // ---- internal helpers ---------------------------------------------------

    private static EngineResult<Value> Ok(long rawResult, WordSizeConfig cfg)
        => EngineResult<Value>.Ok(BaseNValues.IntValue(cfg.Truncate(rawResult)));

    private static bool ReadOne(IReadOnlyList<Value> args, string fn, WordSizeConfig cfg, out long a, out EngineError? err)
    {
        // Args already validated by min/max arity; args.Count == 1 here.
        if (!BaseNValues.TryReadInt(args[0], fn, "a", out a, out err))
            return false;
        return true;
    }

    private static bool ReadTwo(IReadOnlyList<Value> args, string fn, WordSizeConfig cfg, out long a, out long b, out EngineError? err)
    {
        // The out parameters must be assigned before the early return that follows a failed read.
        a = b = 0;
        if (!BaseNValues.TryReadInt(args[0], fn, "a", out a, out err))
            return false;
        if (!BaseNValues.TryReadInt(args[1], fn, "b", out b, out err))
            return false;
        return true;
    }

    private static bool ReadShift(IReadOnlyList<Value> args, string fn, WordSizeConfig cfg,
        out long value, out int count, out EngineError? err)
    {
        value = 0; count = 0;
        if (!BaseNValues.TryReadInt(args[0], fn, "value", out value, out err))
            return false;
        if (!BaseNValues.TryReadInt(args[1], fn, "count", out var rawCount, out err))
            return false;
        // Counts must fall in [0, bits). A count equal to the width, such as 32 for a 32-bit word,
        // is rejected, so C#'s shift-count masking never comes into play.
        if (rawCount < 0 || rawCount >= cfg.WordSizeBits)
        {
            err = BaseNErrors.Domain(fn,
                $"count {rawCount} is outside [0, {cfg.WordSizeBits})");
            return false;
        }
        count = (int)rawCount;
        return true;
    }
}
