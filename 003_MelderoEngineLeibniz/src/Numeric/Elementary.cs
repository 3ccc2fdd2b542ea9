/*
 * Implements the elementary numeric functions. Each takes an argument list plus evaluation options
 * and returns an EngineResult holding either a Value or a NumericErrors failure. Most functions
 * first test the argument's ValueKind: Complex inputs go to System.Numerics.Complex, BigInteger
 * and Rational inputs stay exact where the result allows it, and the other cases fall back to
 * Decimal or Double arithmetic. Shared helpers give floor/ceil/trunc one dispatch and square/cube
 * another, and the exact root searches Isqrt and Icbrt back the perfect-power fast paths of sqrt
 * and cbrt. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Meldero.Engine.Leibniz.Numeric;

/// <summary>
/// The <c>elementary</c> category of the numeric engine
/// (Reference/NumericEngine.md §4.1): sqrt, cbrt, nthroot, square, cube,
/// reciprocal, pow, abs, sign, floor, ceil, trunc, round, rndfix, frac,
/// factorial, doublefactorial, clamp, lerp, min, max.
/// <para>
/// Integer-type conventions (§3.2): whole inputs stay exact. sqrt returns
/// an exact root when one exists and degrades to a floating result otherwise;
/// floor/ceil/trunc return integer values and round/rndfix return Decimal
/// values; factorial of n &lt;&#160;0 is a domain error; min/max compare
/// their arguments as Decimal.
/// </para>
/// </summary>
internal static class Elementary
{
    public const string Category = "elementary";

    /// <summary>
    /// Tries an exact answer first and only reaches Math.Sqrt on a Double when that fails: integer
    /// 16 returns 4 and rational 9/4 returns 3/2, while 17 or 2/9 take the Double path. Negative
    /// integer, rational and Decimal inputs fail with a domain error instead of reaching Math.Sqrt,
    /// which would give NaN.
    /// </summary>
    public static EngineResult<Value> Sqrt(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        Value x = args[0];

        if (x.Kind == ValueKind.Complex)
            return NumericValues.FromComplex(Complex.Sqrt(x.AsComplex), "sqrt");

        if (NumericValues.TryToInteger(x, out BigInteger bigInteger))
        {
            if (bigInteger.Sign < 0)
                return EngineResult<Value>.Fail(NumericErrors.NegativeInReal("the square root"));

            // Square fast path: the exact integer square root.
            var root = Isqrt(bigInteger);
            // Isqrt returns the floor root, so squaring it back tests for a perfect square; 17
            // gives 4, and since 16 differs from 17, control drops to the Double path.
            if (root * root == bigInteger)
                return EngineResult<Value>.Ok(NumericValues.FromBigInteger(root));
        }
        else if (x.Kind == ValueKind.Rational)
        {
            var rational = x.AsRational;
            if (rational.Sign < 0)
                return EngineResult<Value>.Fail(NumericErrors.NegativeInReal("the square root"));

            // Exact only when both the numerator and the denominator are
            // perfect squares.
            var numeratorRoot = Isqrt(rational.Numerator);
            var denominatorRoot = Isqrt(rational.Denominator);
            // 2/9 fails here because 2 is not a perfect square, even though 9 is.
            if (numeratorRoot * numeratorRoot == rational.Numerator &&
                denominatorRoot * denominatorRoot == rational.Denominator)
            {
                return EngineResult<Value>.Ok(Value.Rational(
                    new BigRational(numeratorRoot, denominatorRoot)));
            }
        }
        else
        {
            if (NumericValues.TryToDecimal(x, out var d) && d < 0m)
                return EngineResult<Value>.Fail(
                    NumericErrors.NegativeInReal("the square root"));
        }

        var result = Math.Sqrt(NumericValues.ToDouble(x));
        return NumericValues.FromDouble(result, "sqrt");
    }

    /// <summary>
    /// Unlike sqrt, there is no sign check. A negative integer such as -27 takes the exact path
    /// through Icbrt and returns -3, and other negative reals go to Math.Cbrt, which is defined for
    /// negative arguments.
    /// </summary>
    public static EngineResult<Value> Cbrt(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        Value x = args[0];

        if (x.Kind == ValueKind.Complex)
        {
            // Complex.Pow with exponent 1/3 gives the principal root, so a Complex -8 comes back
            // as a value with a positive imaginary part, not as -2.
            return NumericValues.FromComplex(
                Complex.Pow(x.AsComplex, new Complex(1.0 / 3.0, 0)), "cbrt");
        }

        if (NumericValues.TryToInteger(x, out BigInteger bigInteger))
        {
            // Cube fast path: the exact integer cube root.
            var root = Icbrt(bigInteger);
            if (root * root * root == bigInteger)
                return EngineResult<Value>.Ok(NumericValues.FromBigInteger(root));
        }

        var result = Math.Cbrt(NumericValues.ToDouble(x));
        return NumericValues.FromDouble(result, "cbrt");
    }

    /// <summary>
    /// The index must be a nonzero integer. A negative index gives the reciprocal root, so
    /// nthroot(4, -2) is 4^(-0.5) = 0.5. Real inputs are always computed on Double, so no exact
    /// result is attempted even for 8 with index 3.
    /// </summary>
    public static EngineResult<Value> NthRoot(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        Value x = args[0];
        Value n = args[1];

        if (!NumericValues.TryToInteger(n, out var index) || index.Sign == 0)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("nthroot",
                NumericValues.Describe(n)));
        }

        if (x.Kind == ValueKind.Complex)
        {
            return NumericValues.FromComplex(
                Complex.Pow(x.AsComplex, new Complex(1.0 / (double)index, 0)),
                "nthroot");
        }

        var d = NumericValues.ToDouble(x);
        var even = index.IsEven;
        // Even indexes, negative ones included, reject a negative radicand. Odd roots of negatives
        // are taken on the magnitude and then negated, because Math.Pow gives NaN for a negative
        // base with a fractional exponent: nthroot(-32, 5) computes 32^0.2 = 2 and returns -2.
        if (d < 0.0 && even)
            return EngineResult<Value>.Fail(NumericErrors.NegativeInReal("the root"));

        var magnitude = Math.Pow(Math.Abs(d), 1.0 / (double)index);
        return NumericValues.FromDouble(d < 0 ? -magnitude : magnitude, "nthroot");
    }

    /// <summary>
    /// Integers and rationals stay exact, so 2/3 becomes 4/9, and a Decimal overflow comes back as
    /// an error value instead of an exception.
    /// </summary>
    public static EngineResult<Value> Square(
        IReadOnlyList<Value> args, NumericEvalOptions options)
        => IntegerWideningOrDecimal(args[0], "square",
            b => b * b, d => d * d, z => z * z);

    /// <summary>
    /// Cubing keeps the sign in the numerator, so -2/3 becomes -8/27.
    /// </summary>
    public static EngineResult<Value> Cube(
        IReadOnlyList<Value> args, NumericEvalOptions options)
        => IntegerWideningOrDecimal(args[0], "cube",
            b => b * b * b, d => d * d * d, z => z * z * z);

    /// <summary>
    /// Every branch rejects zero with the same division-by-zero error before it divides.
    /// </summary>
    public static EngineResult<Value> Reciprocal(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        Value x = args[0];

        if (x.Kind == ValueKind.Complex)
        {
            var z = x.AsComplex;
            if (z == Complex.Zero)
                return EngineResult<Value>.Fail(NumericErrors.DivisionByZero("1/0"));
            return NumericValues.FromComplex(Complex.One / z, "reciprocal");
        }

        if (x.Kind == ValueKind.Rational)
        {
            var rational = x.AsRational;
            if (rational.Sign == 0)
                return EngineResult<Value>.Fail(NumericErrors.DivisionByZero("1/0"));
            return EngineResult<Value>.Ok(Value.Rational(BigRational.Invert(rational)));
        }

        // An integer reciprocal is the exact rational 1/n, never a truncated
        // integer result.
        if (NumericValues.TryToInteger(x, out var integer))
        {
            if (integer.Sign == 0)
                return EngineResult<Value>.Fail(NumericErrors.DivisionByZero("1/0"));
            return EngineResult<Value>.Ok(
                Value.Rational(new BigRational(BigInteger.One, integer)));
        }

        // Anything that reaches here is read as Decimal, so 1/3 is rounded to the precision
        // Decimal holds.
        var decimalValue = x.AsDecimal;
        if (decimalValue == 0m)
            return EngineResult<Value>.Fail(NumericErrors.DivisionByZero("1/0"));
        return EngineResult<Value>.Ok(
            Value.Decimal(1m / decimalValue));
    }

    /// <summary>
    /// A Complex value on either side promotes both operands, so pow(-1, 0.5) only yields i when
    /// one argument is already Complex; as reals the same pair fails below.
    /// </summary>
    public static EngineResult<Value> Pow(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        Value x = args[0];
        Value y = args[1];

        if (x.Kind == ValueKind.Complex || y.Kind == ValueKind.Complex)
        {
            return NumericValues.FromComplex(
                Complex.Pow(NumericValues.ToComplex(x), NumericValues.ToComplex(y)), "pow");
        }

        // Exact integer ** non-negative integer stays BigInteger; anything
        // else computes on Double with the domain check of §2.7.
        if (NumericValues.TryToInteger(x, out var b) &&
            NumericValues.TryToInteger(y, out var e) && e.Sign >= 0 &&
            e <= 1_000_000)
        {
            // The exponent cap of 1,000,000 keeps the (int) cast in range and bounds the size of
            // the exact power. Larger or negative integer exponents take the Double path, so
            // pow(2, -1) returns 0.5 from Math.Pow.
            return EngineResult<Value>.Ok(NumericValues.FromBigInteger(
                BigInteger.Pow(b, (int)e)));
        }

        var xd = NumericValues.ToDouble(x);
        var yd = NumericValues.ToDouble(y);
        // A negative base with a fractional exponent has no real value, so (-8)^(1/3) fails here
        // rather than returning -2; a whole exponent such as (-2)^3.0 passes and gives -8.
        if (xd < 0 && yd != Math.Floor(yd))
            return EngineResult<Value>.Fail(NumericErrors.NegativeInReal("this power"));

        return NumericValues.FromDouble(Math.Pow(xd, yd), "pow");
    }

    /// <summary>
    /// Exact kinds keep their kind. A Complex input returns its modulus as a real Double result, so
    /// 3+4i gives 5. Any other kind is a domain error.
    /// </summary>
    public static EngineResult<Value> Abs(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        Value x = args[0];
        return x.Kind switch
        {
            ValueKind.Complex => NumericValues.FromDouble(Complex.Abs(x.AsComplex), "abs"),
            ValueKind.BigInteger => EngineResult<Value>.Ok(
                Value.BigInteger(BigInteger.Abs(x.AsBigInteger))),
            ValueKind.Rational => EngineResult<Value>.Ok(
                Value.Rational(BigRational.Abs(x.AsRational))),
            ValueKind.Decimal => EngineResult<Value>.Ok(
                Value.Decimal(Math.Abs(x.AsDecimal))),
            _ => EngineResult<Value>.Fail(NumericErrors.Domain("abs",
                NumericValues.Describe(x)))
        };
    }

    public static EngineResult<Value> Sign(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        Value x = args[0];
        var c = x.Kind switch
        {
            ValueKind.BigInteger => x.AsBigInteger.Sign,
            ValueKind.Rational => x.AsRational.Sign,
            ValueKind.Decimal => Math.Sign(x.AsDecimal),
            _ => int.MaxValue
        };
        // A sign is only -1, 0 or 1, so int.MaxValue can mark an unsupported kind, Complex
        // included. The result is a Decimal whatever the input kind.
        if (c == int.MaxValue)
            return EngineResult<Value>.Fail(NumericErrors.Domain("sign",
                NumericValues.Describe(x)));
        return EngineResult<Value>.Ok(Value.Decimal(c));
    }

    /// <summary>
    /// The second argument resolves to the private Floor(BigRational) overload, because
    /// method-group conversion matches the Func&lt;BigRational, BigInteger&gt; parameter; Ceil and
    /// Trunc work the same way.
    /// </summary>
    public static EngineResult<Value> Floor(
        IReadOnlyList<Value> args, NumericEvalOptions options)
        => IntegerwiseDecimal(args[0], "floor", Math.Floor, Floor);

    public static EngineResult<Value> Ceil(
        IReadOnlyList<Value> args, NumericEvalOptions options)
        => IntegerwiseDecimal(args[0], "ceil", Math.Ceiling, Ceil);

    public static EngineResult<Value> Trunc(
        IReadOnlyList<Value> args, NumericEvalOptions options)
        => IntegerwiseDecimal(args[0], "trunc", Math.Truncate, Trunc);

    /// <summary>
    /// An optional second argument gives the digit count, limited to 0 through 28, the largest
    /// scale a Decimal can hold. Midpoints round away from zero, so 2.5 gives 3 and -2.5 gives -3,
    /// not the banker's 2. The result is always a Decimal, even for an integer input.
    /// </summary>
    public static EngineResult<Value> Round(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        Value x = args[0];
        var digits = 0;
        if (args.Count == 2)
        {
            if (!NumericValues.TryToInteger(args[1], out var n) ||
                n.Sign < 0 || n > 28)
            {
                return EngineResult<Value>.Fail(NumericErrors.Domain("round",
                    NumericValues.Describe(args[1])));
            }
            digits = (int)n;
        }

        if (!NumericValues.TryToDecimal(x, out var d))
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("round",
                NumericValues.Describe(x)));
        }

        return EngineResult<Value>.Ok(Value.Decimal(
            Math.Round(d, digits, MidpointRounding.AwayFromZero)));
    }

    /// <summary>
    /// Same rounding as round, but the digit count is required and limited to 0 through 9; 1.23456
    /// with 2 gives 1.23, and 1.235 with 2 gives 1.24.
    /// </summary>
    public static EngineResult<Value> RndFix(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        Value x = args[0];
        if (!NumericValues.TryToInteger(args[1], out var n) ||
            n.Sign < 0 || n > 9)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("rndfix",
                NumericValues.Describe(args[1])));
        }

        if (!NumericValues.TryToDecimal(x, out var d))
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("rndfix",
                NumericValues.Describe(x)));
        }

        return EngineResult<Value>.Ok(Value.Decimal(
            Math.Round(d, (int)n, MidpointRounding.AwayFromZero)));
    }

    /// <summary>
    /// The Decimal fraction keeps the sign of the input because it subtracts the truncated value:
    /// -2.75 gives -0.75. Integers give a Decimal 0, while rationals keep an exact fraction part.
    /// </summary>
    public static EngineResult<Value> Frac(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        Value x = args[0];
        if (x.Kind == ValueKind.BigInteger)
            return EngineResult<Value>.Ok(Value.Decimal(0m));

        if (x.Kind == ValueKind.Rational)
            return EngineResult<Value>.Ok(Value.Rational(x.AsRational.GetFractionPart()));

        if (!NumericValues.TryToDecimal(x, out var d))
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("frac",
                NumericValues.Describe(x)));
        }

        return EngineResult<Value>.Ok(Value.Decimal(d - decimal.Truncate(d)));
    }

    /// <summary>
    /// Non-integers and negatives fail. Both 0 and 1 give 1, because the loop in FactorialBig
    /// starts at 2.
    /// </summary>
    public static EngineResult<Value> Factorial(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!NumericValues.TryToInteger(args[0], out var n) || n.Sign < 0)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("factorial",
                NumericValues.Describe(args[0])));
        }

        var result = FactorialBig(n);
        return EngineResult<Value>.Ok(Value.BigInteger(result));
    }

    public static EngineResult<Value> DoubleFactorial(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!NumericValues.TryToInteger(args[0], out var n) || n.Sign < 0)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("doublefactorial",
                NumericValues.Describe(args[0])));
        }

        var result = BigInteger.One;
        // Multiplies n, n-2, n-4 and so on while k exceeds 1: 7 gives 7*5*3 = 105, 8 gives 8*6*4*2
        // = 384, and 0 or 1 leave the product at 1.
        for (var k = n; k > BigInteger.One; k -= 2)
            result *= k;
        return EngineResult<Value>.Ok(Value.BigInteger(result));
    }

    /// <summary>
    /// All three arguments must convert to Decimal. lo &gt; hi is rejected first because Math.Clamp
    /// throws an ArgumentException in that case; lo equal to hi simply returns that value.
    /// </summary>
    public static EngineResult<Value> Clamp(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!NumericValues.TryToDecimal(args[0], out var x) ||
            !NumericValues.TryToDecimal(args[1], out var lo) ||
            !NumericValues.TryToDecimal(args[2], out var hi))
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("clamp",
                "non-Decimal argument"));
        }
        if (lo > hi)
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("clamp",
                $"lo {lo} > hi {hi}"));
        }
        return EngineResult<Value>.Ok(Value.Decimal(
            Math.Clamp(x, lo, hi)));
    }

    /// <summary>
    /// t is not confined to [0, 1], so values outside that range extrapolate: a = 2, b = 6, t = 1.5
    /// gives 2 + 4 * 1.5 = 8.
    /// </summary>
    public static EngineResult<Value> Lerp(
        IReadOnlyList<Value> args, NumericEvalOptions options)
    {
        if (!NumericValues.TryToDecimal(args[0], out var a) ||
            !NumericValues.TryToDecimal(args[1], out var b) ||
            !NumericValues.TryToDecimal(args[2], out var t))
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain("lerp",
                "non-Decimal argument"));
        }
        return EngineResult<Value>.Ok(Value.Decimal(a + ((b - a) * t)));
    }

    public static EngineResult<Value> Min(
        IReadOnlyList<Value> args, NumericEvalOptions options)
        => Extremum(args, "min", takeLower: true);

    public static EngineResult<Value> Max(
        IReadOnlyList<Value> args, NumericEvalOptions options)
        => Extremum(args, "max", takeLower: false);

    /// <summary>
    /// Reads args[0] unconditionally, so at least one argument is required. Every argument is
    /// compared as Decimal, and the result is a Decimal even when all inputs are integers. The
    /// strict comparison keeps the first of equal values. The first argument that fails to convert
    /// stops the scan with a domain error that names it.
    /// </summary>
    private static EngineResult<Value> Extremum(
        IReadOnlyList<Value> args, string fn, bool takeLower)
    {
        if (!NumericValues.TryToDecimal(args[0], out var result))
        {
            return EngineResult<Value>.Fail(NumericErrors.Domain(fn,
                NumericValues.Describe(args[0])));
        }
        for (var i = 1; i < args.Count; ++i)
        {
            if (!NumericValues.TryToDecimal(args[i], out var v))
            {
                return EngineResult<Value>.Fail(NumericErrors.Domain(fn,
                    NumericValues.Describe(args[i])));
            }
            if (takeLower ? v < result : v > result)
                result = v;
        }
        return EngineResult<Value>.Ok(Value.Decimal(result));
    }

    // -- helpers -----------------------------------------------------------

    /// <summary>floor/ceil/trunc: an integer in, the same integer out; a
    /// Decimal operand rounds to an integer value; an exact Rational rounds
    /// to an exact integer value.</summary>
    private static EngineResult<Value> IntegerwiseDecimal(
        Value x, string fn, Func<decimal, decimal> decimalOp,
        Func<BigRational, BigInteger> rationalOp)
    {
        switch (x.Kind)
        {
            case ValueKind.BigInteger:
                return EngineResult<Value>.Ok(Value.BigInteger(x.AsBigInteger));
            case ValueKind.Rational:
                return EngineResult<Value>.Ok(NumericValues.FromBigInteger(
                    rationalOp(x.AsRational)));
            case ValueKind.Decimal:
                // decimalOp returns a whole Decimal, so the BigInteger conversion loses nothing;
                // floor takes 2.7 to 2 and -2.7 to -3.
                return EngineResult<Value>.Ok(NumericValues.FromBigInteger(
                    new BigInteger(decimalOp(x.AsDecimal))));
            default:
                return EngineResult<Value>.Fail(NumericErrors.Domain(fn,
                    NumericValues.Describe(x)));
        }
    }

    private static EngineResult<Value> IntegerWideningOrDecimal(
        Value x, string fn,
        Func<BigInteger, BigInteger> bigOp,
        Func<decimal, decimal> decimalOp,
        Func<Complex, Complex> complexOp)
    {
        switch (x.Kind)
        {
            case ValueKind.Complex:
                return NumericValues.FromComplex(complexOp(x.AsComplex), fn);
            case ValueKind.BigInteger:
                return EngineResult<Value>.Ok(
                    NumericValues.FromBigInteger(bigOp(x.AsBigInteger)));
            case ValueKind.Rational:
                // bigOp is applied separately to numerator and denominator, which holds for square
                // and cube since (a/b)^k = a^k / b^k.
                return EngineResult<Value>.Ok(Value.Rational(new BigRational(
                    bigOp(x.AsRational.Numerator), bigOp(x.AsRational.Denominator))));
            case ValueKind.Decimal:
                try
                {
                    // Decimal multiplication throws OverflowException past about 7.9e28, so
                    // squaring 1e15 already overflows and is reported as an error value.
                    return EngineResult<Value>.Ok(Value.Decimal(decimalOp(x.AsDecimal)));
                }
                catch (OverflowException)
                {
                    return EngineResult<Value>.Fail(NumericErrors.DecimalOverflowError(fn));
                }
            default:
                return EngineResult<Value>.Fail(NumericErrors.Domain(fn,
                    NumericValues.Describe(x)));
        }
    }

    // Floor / ceil of an exact rational to a BigInteger.
    private static BigInteger Floor(BigRational r)
    {
        // Trunc uses the whole part as is, so Floor lowers it by one only for a negative value
        // with a nonzero fraction: -7/2 has whole part -3 and floors to -4, while 7/2 stays 3.
        var whole = r.GetWholePart();
        return r.Sign < 0 && r.GetFractionPart().Sign != 0 ? whole - 1 : whole;
    }

    private static BigInteger Ceil(BigRational r)
    {
        // Mirror of Floor: 7/2 ceils to 4, while -7/2 stays at its whole part -3.
        var whole = r.GetWholePart();
        return r.Sign > 0 && r.GetFractionPart().Sign != 0 ? whole + 1 : whole;
    }

    private static BigInteger Trunc(BigRational r) => r.GetWholePart();

    /// <summary>Exact integer square root: the largest r with r*r &lt;= n,
    /// exact when n is a perfect square.</summary>
    internal static BigInteger Isqrt(BigInteger n)
    {
        // A negative input throws instead of returning a failure, so callers check the sign first,
        // as Sqrt does.
        if (n.Sign < 0)
            throw new ArgumentOutOfRangeException(nameof(n));
        if (n.IsZero)
            return BigInteger.Zero;

        var seed = Math.Sqrt((double)n);
        // The Double seed is usually close. Beyond the Double range it is infinity, so the seed
        // becomes 2^(bitLength/2 + 1), which is at least the true root, and Newton steps bring it
        // down.
        var root = double.IsInfinity(seed)
            ? BigInteger.One << (int)(n.GetBitLength() / 2 + 1)
            : (BigInteger)seed;
        // Newton steps bring a rough seed close before the exact adjustment.
        for (var next = (root + n / root) >> 1; BigInteger.Abs(next - root) > 1; next = (root + n / root) >> 1)
            root = next;
        // The Newton loop stops once successive steps differ by at most 1, so these two loops
        // settle the exact floor root. For n = 17: seed 4, next = (4 + 4) >> 1 = 4, no further
        // step; 16 <= 17 and 25 > 17, so 4 is returned.
        while (root * root > n)
            root--;
        while ((root + 1) * (root + 1) <= n)
            root++;
        return root;
    }

    /// <summary>Exact integer cube root: the largest r with r^3 &lt;= |n|,
    /// carrying the sign of n; exact when n is a perfect cube.</summary>
    internal static BigInteger Icbrt(BigInteger n)
    {
        // Works on the magnitude and reapplies the sign at the end, so -27 gives -3 and the
        // non-cube -30 also gives -3, since 27 <= 30 < 64.
        var negative = n.Sign < 0;
        var magnitude = BigInteger.Abs(n);
        var seed = Math.Cbrt((double)magnitude);
        // An infinite seed is replaced by 2^(bitLength/3 + 1), which is at least the true cube
        // root.
        var root = double.IsInfinity(seed)
            ? BigInteger.One << (int)(magnitude.GetBitLength() / 3 + 1)
            : (BigInteger)seed;
        // Newton steps bring a rough seed close before the exact adjustment.
        if (root.Sign > 0)
        {
            // A zero seed, which only magnitude 0 gives, skips this loop, which would divide by
            // root * root. For 27: seed 3, next = (6 + 27 / 9) / 3 = 3, and the loop ends at once.
            for (var next = (2 * root + magnitude / (root * root)) / 3; BigInteger.Abs(next - root) > 1; next = (2 * root + magnitude / (root * root)) / 3)
                root = next;
        }
        while (root * root * root > magnitude)
            root--;
        while ((root + 1) * (root + 1) * (root + 1) <= magnitude)
            root++;
        return negative ? -root : root;
    }

    /// <summary>
    /// Running product from 2 up to n: 5 gives 2*3*4*5 = 120, and n below 2 returns 1. No size
    /// limit is applied.
    /// </summary>
    internal static BigInteger FactorialBig(BigInteger n)
    {
        var result = BigInteger.One;
        for (var k = new BigInteger(2); k <= n; ++k)
            result *= k;
        return result;
    }
}
