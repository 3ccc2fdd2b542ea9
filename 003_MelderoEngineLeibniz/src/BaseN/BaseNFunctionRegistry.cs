using System.Runtime.CompilerServices;

namespace Meldero.Engine.Leibniz.BaseN;

/// <summary>
/// Registry of base-N functions — bitwise operations, shifts/rotates, base conversions,
/// and bit-manipulation helpers. Conforms to <see cref="IFunctionRegistry"/> by resolving
/// function names to <see cref="BaseNFunction"/> delegates and invoking them with the
/// supplied arguments. All operations are pure, synchronous computations.
/// </summary>
public sealed class BaseNFunctionRegistry : IFunctionRegistry
{
    /// <summary>
    /// Keys are compared ordinally, so lookup is case-sensitive: "SHL" resolves but "shl" does not.
    /// </summary>
    private readonly Dictionary<string, BaseNFunctionEntry> _entries;

    public WordSizeConfig WordSizeConfig { get; }

    /// <summary>Creates a registry with the default word size (32-bit signed).</summary>
    public BaseNFunctionRegistry() : this(WordSizeConfig.Default) { }

    /// <summary>Creates a registry with the given word size configuration.</summary>
    public BaseNFunctionRegistry(WordSizeConfig wordSizeConfig)
    {
        WordSizeConfig = wordSizeConfig;
        // Must exist before RegisterAll runs, because every registration writes into it.
        _entries = new Dictionary<string, BaseNFunctionEntry>(StringComparer.Ordinal);
        RegisterAll();
    }

    // ---- IFunctionRegistry --------------------------------------------------

    /// <inheritdoc/>
    public bool TryGet(string name, out FunctionDescriptor desc)
    {
        // A null name throws rather than returning false; only an unknown name yields false.
        ArgumentNullException.ThrowIfNull(name);
        if (_entries.TryGetValue(name, out var entry))
        {
            desc = entry.Descriptor;
            return true;
        }
        // The descriptor is null on a miss; callers must check the return value before using it.
        desc = null!;
        return false;
    }

    /// <inheritdoc/>
    public IEnumerable<FunctionDescriptor> Enumerate()
        => _entries.Values.Select(e => e.Descriptor);

    /// <summary>
    /// Invokes a named BaseN function with the given arguments.
    /// Returns <c>false</c> if <paramref name="name"/> is not found; an argument count
    /// outside the function's arity yields <see cref="EngineResult{T}.Fail"/> with E7001.
    /// </summary>
    public bool TryInvoke(string name, IReadOnlyList<Value> args, out EngineResult<Value> result)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(args);

        // False means only "no such function here", so the caller can try another registry.
        if (!_entries.TryGetValue(name, out var entry))
        {
            result = default!;
            return false;
        }

        var desc = entry.Descriptor;
        // Arity is checked here, before the body runs, so bodies can index args[0] and args[1]
        // without bounds checks.
        if (args.Count < desc.MinArity || args.Count > desc.MaxArity)
        {
            result = EngineResult<Value>.Fail(new EngineError(
                Code: "E7001-DIMENSION-MISMATCH",
                Severity: ErrorSeverity.Error,
                Slots: new Dictionary<string, object>
                {
                    ["detail"] = $"{name} takes {desc.MinArity}..{desc.MaxArity} args, got {args.Count}",
                },
                Source: "leibniz.basen"));
            // Returns true because the name was found; the failure travels in result, not in the
            // return value.
            return true;
        }

        // Type, range and word-size checks happen inside the body; this call only forwards the
        // arguments.
        result = entry.Body(args);
        return true;
    }

    // ---- registration -------------------------------------------------------

    private void Add(string name, int minArity, int maxArity, string category, BaseNFunction body)
    {
        // Duplicate names throw at construction time instead of silently replacing an earlier
        // entry.
        if (_entries.ContainsKey(name))
            throw new InvalidOperationException($"BaseN function '{name}' is already registered.");
        _entries[name] = new BaseNFunctionEntry(
            new FunctionDescriptor(name, minArity, maxArity, category),
            body);
    }

    /// <summary>
    /// Each group takes the word-size config as it is now; changing it later does not rebind
    /// registered bodies.
    /// </summary>
    private void RegisterAll()
    {
        RegisterBitwise();
        RegisterShiftRotate();
        RegisterBaseConvert();
        RegisterBitHelpers();
    }

    // ---- bitwise ------------------------------------------------------------

    private void RegisterBitwise()
    {
        var cfg = WordSizeConfig;
        Add("bit_and", 2, 2, BaseNOps.Bitwise, BitwiseOps.And(cfg));
        Add("bit_or", 2, 2, BaseNOps.Bitwise, BitwiseOps.Or(cfg));
        Add("bit_xor", 2, 2, BaseNOps.Bitwise, BitwiseOps.Xor(cfg));
        Add("bit_nand", 2, 2, BaseNOps.Bitwise, BitwiseOps.Nand(cfg));
        Add("bit_nor", 2, 2, BaseNOps.Bitwise, BitwiseOps.Nor(cfg));
        Add("bit_xnor", 2, 2, BaseNOps.Bitwise, BitwiseOps.Xnor(cfg));
        Add("bit_not", 1, 1, BaseNOps.Bitwise, BitwiseOps.Not(cfg));
        Add("bit_neg", 1, 1, BaseNOps.Bitwise, BitwiseOps.Neg(cfg));
    }

    // ---- shifts / rotates ---------------------------------------------------

    private void RegisterShiftRotate()
    {
        var cfg = WordSizeConfig;
        Add("SHL", 2, 2, BaseNOps.ShiftRotate, BitwiseOps.Shl(cfg));
        Add("SHR", 2, 2, BaseNOps.ShiftRotate, BitwiseOps.Shr(cfg));
        Add("SAR", 2, 2, BaseNOps.ShiftRotate, BitwiseOps.Sar(cfg));
        Add("ROL", 2, 2, BaseNOps.ShiftRotate, BitwiseOps.Rol(cfg));
        Add("ROR", 2, 2, BaseNOps.ShiftRotate, BitwiseOps.Ror(cfg));
    }

    // ---- base conversions ---------------------------------------------------

    private void RegisterBaseConvert()
    {
        var cfg = WordSizeConfig;
        Add("to_hex", 1, 1, BaseNOps.BaseConvert, BaseConvertOps.ToHex(cfg));
        Add("to_oct", 1, 1, BaseNOps.BaseConvert, BaseConvertOps.ToOct(cfg));
        Add("to_bin", 1, 1, BaseNOps.BaseConvert, BaseConvertOps.ToBin(cfg));
        Add("to_dec", 1, 1, BaseNOps.BaseConvert, BaseConvertOps.ToDec(cfg));

        Add("from_hex", 1, 1, BaseNOps.BaseConvert, BaseConvertOps.FromHex(cfg));
        Add("from_oct", 1, 1, BaseNOps.BaseConvert, BaseConvertOps.FromOct(cfg));
        Add("from_bin", 1, 1, BaseNOps.BaseConvert, BaseConvertOps.FromBin(cfg));
        Add("from_dec", 1, 1, BaseNOps.BaseConvert, BaseConvertOps.FromDec(cfg));

        // Character conversions take no config, so they do not depend on word size or sign mode.
        Add("to_char", 1, 1, BaseNOps.BaseConvert, BaseConvertOps.ToChar);
        Add("from_char", 1, 1, BaseNOps.BaseConvert, BaseConvertOps.FromChar);
    }

    // ---- bit helpers --------------------------------------------------------

    private void RegisterBitHelpers()
    {
        var cfg = WordSizeConfig;
        Add("bit_test", 2, 2, BaseNOps.BitHelpers, BitwiseOps.BitTest(cfg));
        Add("bit_set", 2, 2, BaseNOps.BitHelpers, BitwiseOps.BitSet(cfg));
        Add("bit_clear", 2, 2, BaseNOps.BitHelpers, BitwiseOps.BitClear(cfg));
        Add("bit_toggle", 2, 2, BaseNOps.BitHelpers, BitwiseOps.BitToggle(cfg));
    }
}

/// <summary>Internal helpers to unwrap Leibniz <see cref="Value"/> arguments for BaseN.</summary>
internal static class BaseNValues
{
    /// <summary>
    /// Reads an integer from a Leibniz value, returning an error if the
    /// value is not a <see cref="ValueKind.Decimal"/> with an integral value.
    /// </summary>
    public static bool TryReadInt(
        Value v,
        string function,
        string role,
        out long value,
        out EngineError? error)
    {
        // Only Decimal values are accepted; BigInteger, Rational, Bool and the other kinds are
        // rejected even when they hold a whole number.
        if (v.Kind != ValueKind.Decimal)
        {
            value = 0;
            error = BaseNErrors.CrossDomainCoercion(v.Kind.ToString(), "Int", $"{function} ({role})");
            return false;
        }
        var d = v.AsDecimal;
        // Rejects values such as 2.5; 3.0 passes because it equals its truncation.
        if (d != Math.Truncate(d))
        {
            value = 0;
            error = BaseNErrors.CrossDomainCoercion("a fractional Num", "Int", $"{function} ({role})");
            return false;
        }
        if (d < long.MinValue || d > long.MaxValue)
        {
            value = 0;
            error = BaseNErrors.CrossDomainCoercion("an out-of-range Num", "Int", $"{function} ({role})");
            return false;
        }
        // No word-size check happens here; out-of-word values within 64 bits are narrowed later by Truncate.
        value = (long)d;
        error = null;
        return true;
    }

    /// <summary>
    /// Reads a <see cref="ValueKind.Text"/> string from a Leibniz value.
    /// </summary>
    public static bool TryReadText(
        Value v,
        string function,
        string role,
        out string text,
        out EngineError? error)
    {
        // No conversion is attempted: a number passed where Text is expected fails.
        if (v.Kind != ValueKind.Text)
        {
            text = string.Empty;
            error = BaseNErrors.CrossDomainCoercion(v.Kind.ToString(), "Text", $"{function} ({role})");
            return false;
        }
        text = v.AsText;
        error = null;
        return true;
    }

    /// <summary>Wraps a long as a Leibniz <see cref="Value.Decimal"/>.</summary>
    public static Value IntValue(long v)
        => Value.Decimal(v, null);

    /// <summary>Wraps a string as a Leibniz <see cref="Value.Text"/>.</summary>
    public static Value TextValue(string s)
        => Value.Text(s);

    /// <summary>Wraps a bool as a Leibniz <see cref="Value.Bool"/>.</summary>
    public static Value BoolValue(bool b)
        => Value.Bool(b);
}
