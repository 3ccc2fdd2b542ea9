using System.Runtime.CompilerServices;

namespace Meldero.Engine.Leibniz.Numeric;

/// <summary>
/// Shared numeric conversion and result-shaping helpers used by every Numeric
/// domain file. Scalar results flow through these so the decimal carrier
/// boundary and the error rules for NaN and infinite results apply uniformly.
/// </summary>
internal static class NumericValues
{
    /// <summary>
    /// The largest and smallest integers a decimal can hold. Carrier magnitudes up
    /// to here are exact as decimal; beyond this a BigInteger result is emitted.
    /// </summary>
    private static readonly System.Numerics.BigInteger DecimalMaxInteger =
        new(decimal.MaxValue);

    private static readonly System.Numerics.BigInteger DecimalMinInteger =
        new(decimal.MinValue);

    public static bool IsRealScalar(this Value v) =>
        v.Kind is ValueKind.Decimal or ValueKind.BigInteger or ValueKind.Rational;

    public static bool IsNumericScalar(Value v) => IsRealScalar(v) || v.Kind == ValueKind.Complex;

    public static bool TryToDecimal(Value v, out decimal result)
    {
        switch (v.Kind)
        {
            case ValueKind.Decimal:
                result = (decimal)v.AsDecimal;
                return true;
            case ValueKind.BigInteger:
                var z = v.AsBigInteger;
                // Range is checked first because an explicit BigInteger to decimal cast throws
                // OverflowException out of range.
                if (z > DecimalMaxInteger || z < DecimalMinInteger)
                {
                    result = 0m;
                    return false;
                }
                result = (decimal)z;
                return true;
            case ValueKind.Rational:
                var r = v.AsRational;
                // Only the whole part is range-checked; the fractional part is left to the decimal
                // conversion.
                var w = r.GetWholePart();
                if (w > DecimalMaxInteger || w < DecimalMinInteger)
                {
                    result = 0m;
                    return false;
                }
                result = (decimal)r;
                return true;
            default:
                result = 0m;
                return false;
        }
    }

    public static double ToDouble(this Value v) => v.Kind switch
    {
        ValueKind.Decimal => (double)v.AsDecimal,
        ValueKind.BigInteger => (double)v.AsBigInteger,
        ValueKind.Rational => (double)v.AsRational,
        _ => throw new InvalidOperationException($"Value of kind {v.Kind} is not a real scalar."),
    };

    public static bool TryToInteger(this Value v, out System.Numerics.BigInteger result)
    {
        switch (v.Kind)
        {
            case ValueKind.BigInteger:
                result = v.AsBigInteger;
                return true;
            case ValueKind.Decimal:
                var d = v.AsDecimal;
                // A decimal counts as an integer only with no fractional part: 3.0 gives 3, 2.5
                // fails.
                if (decimal.Truncate(d) != d)
                {
                    result = System.Numerics.BigInteger.Zero;
                    return false;
                }
                result = new System.Numerics.BigInteger(d);
                return true;
            case ValueKind.Rational:
                var r = v.AsRational;
                // Only a denominator of exactly one is accepted; the numerator is then the
                // integer.
                if (r.Denominator != System.Numerics.BigInteger.One)
                {
                    result = System.Numerics.BigInteger.Zero;
                    return false;
                }
                result = r.Numerator;
                return true;
            default:
                result = System.Numerics.BigInteger.Zero;
                return false;
        }
    }

    public static System.Numerics.Complex ToComplex(Value v) =>
        v.Kind switch
        {
            ValueKind.Complex => v.AsComplex,
            _ => new System.Numerics.Complex(ToDouble(v), 0.0),
        };

    /// <summary>
    /// Canonicalises an exact integer back into the carrier rule: magnitudes
    /// within decimal range are decimal, larger ones stay BigInteger.
    /// </summary>
    public static Value FromBigInteger(System.Numerics.BigInteger value)
    {
        // Example: 10^20 comes back as a decimal, 10^30 stays a BigInteger; both bounds are
        // inclusive.
        if (value <= DecimalMaxInteger && value >= DecimalMinInteger)
        {
            return Value.Decimal((decimal)value);
        }
        return Value.BigInteger(value);
    }

    /// <summary>
    /// Converts a finite double to a Decimal scalar. NaN and ±∞ surface as
    /// undefined/infinite result errors; doubles beyond decimal range surface as
    /// a decimal overflow error.
    /// </summary>
    public static EngineResult<Value> FromDouble(double value, string expression)
    {
        if (double.IsNaN(value))
        {
            return EngineResult<Value>.Fail(NumericErrors.UndefinedResult(expression));
        }
        if (double.IsInfinity(value))
        {
            return EngineResult<Value>.Fail(NumericErrors.InfiniteResult(expression));
        }
        // The limit is decimal.MaxValue as a double, which rounds up to 2^96; at it or past it the decimal cast would throw. Very
        // small magnitudes convert to 0 instead of failing.
        return value >= 7.922816251426434e28 || value <= -7.922816251426434e28
            ? EngineResult<Value>.Fail(NumericErrors.DecimalOverflowError(expression))
            : EngineResult<Value>.Ok(Value.Decimal((decimal)value));
    }

    /// <summary>
    /// Wraps a complex result, rejecting NaN and infinite components.
    /// </summary>
    public static EngineResult<Value> FromComplex(System.Numerics.Complex value, string expression)
    {
        // NaN is tested before infinity, so a value with one NaN part and one infinite part
        // reports as undefined.
        if (double.IsNaN(value.Real) || double.IsNaN(value.Imaginary))
        {
            return EngineResult<Value>.Fail(NumericErrors.UndefinedResult(expression));
        }
        if (double.IsInfinity(value.Real) || double.IsInfinity(value.Imaginary))
        {
            return EngineResult<Value>.Fail(NumericErrors.InfiniteResult(expression));
        }
        return EngineResult<Value>.Ok(Value.Complex(value));
    }

    public static string Describe(Value v) => v.Kind switch
    {
        ValueKind.Decimal => ((decimal)v.AsDecimal).ToString(
            System.Globalization.CultureInfo.InvariantCulture),
        ValueKind.BigInteger => v.AsBigInteger.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ValueKind.Rational => v.AsRational.ToString(),
        ValueKind.Complex => DescribeComplex(v.AsComplex),
        ValueKind.Bag => $"bag of {v.AsBag.Count}",
        _ => v.Kind.ToString(),
    };

    /// <summary>
    /// The "+" is added only for a non-negative imaginary part; a negative one brings its own sign,
    /// so 1 and -2 read "1-2i".
    /// </summary>
    public static string DescribeComplex(System.Numerics.Complex z) =>
        System.FormattableString.Invariant($"{z.Real}{(z.Imaginary >= 0 ? "+" : "")}{z.Imaginary}i");
}
