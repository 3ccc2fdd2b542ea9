// Stands in for System.Numerics.BigRational (the BCL team's BigRational sample), which no
// package registry serves: an exact rational over BigInteger, always gcd-reduced with a
// positive denominator. Only the members the Meldero parts call.
using System.Globalization;

namespace System.Numerics;

/// <summary>Exact rational number over <see cref="BigInteger"/>.</summary>
public readonly struct BigRational : IComparable, IComparable<BigRational>, IEquatable<BigRational>
{
    private readonly BigInteger _numerator;
    private readonly BigInteger _denominator;   // zero only in default(BigRational), read as 1

    public static BigRational Zero { get; } = new(BigInteger.Zero);
    public static BigRational One { get; } = new(BigInteger.One);
    public static BigRational MinusOne { get; } = new(BigInteger.MinusOne);

    public BigRational(BigInteger numerator)
    {
        _numerator = numerator;
        _denominator = BigInteger.One;
    }

    public BigRational(BigInteger numerator, BigInteger denominator)
    {
        if (denominator.IsZero)
        {
            throw new DivideByZeroException();
        }
        if (denominator.Sign < 0)
        {
            numerator = -numerator;
            denominator = -denominator;
        }
        var gcd = BigInteger.GreatestCommonDivisor(numerator, denominator);
        if (!gcd.IsOne && !gcd.IsZero)
        {
            numerator /= gcd;
            denominator /= gcd;
        }
        _numerator = numerator;
        _denominator = numerator.IsZero ? BigInteger.One : denominator;
    }

    public BigInteger Numerator => _numerator;

    public BigInteger Denominator => _denominator.IsZero ? BigInteger.One : _denominator;

    public int Sign => _numerator.Sign;

    public static BigRational Abs(BigRational r) => r.Sign < 0 ? new(-r.Numerator, r.Denominator) : r;

    public static BigRational Negate(BigRational r) => new(-r.Numerator, r.Denominator);

    public static BigRational Invert(BigRational r) => new(r.Denominator, r.Numerator);

    public static BigRational Pow(BigRational baseValue, BigInteger exponent)
    {
        if (exponent.Sign < 0)
        {
            baseValue = Invert(baseValue);
            exponent = -exponent;
        }
        var e = (int)exponent;
        return new(BigInteger.Pow(baseValue.Numerator, e), BigInteger.Pow(baseValue.Denominator, e));
    }

    /// <summary>Integer part, truncated toward zero.</summary>
    public BigInteger GetWholePart() => BigInteger.Divide(Numerator, Denominator);

    /// <summary>What remains after the whole part; carries the sign of the value.</summary>
    public BigRational GetFractionPart() => new(BigInteger.Remainder(Numerator, Denominator), Denominator);

    /// <summary>Reads "n/d" (spaces around the slash allowed) or a plain integer.</summary>
    public static BigRational Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var slash = text.IndexOf('/');
        if (slash < 0)
        {
            return new(BigInteger.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture));
        }
        return new(
            BigInteger.Parse(text[..slash].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture),
            BigInteger.Parse(text[(slash + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture));
    }

    public override string ToString() =>
        Numerator.ToString(CultureInfo.InvariantCulture) + "/" + Denominator.ToString(CultureInfo.InvariantCulture);

    public int CompareTo(BigRational other) =>
        (Numerator * other.Denominator).CompareTo(other.Numerator * Denominator);

    /// <summary>
    /// Any non-BigRational object, null included, compares as smaller here. The BCL sample also
    /// returns 1 for null, but throws ArgumentException for an object of another type.
    /// </summary>
    public int CompareTo(object? obj) => obj is BigRational r ? CompareTo(r) : 1;

    public bool Equals(BigRational other) => Numerator == other.Numerator && Denominator == other.Denominator;

    public override bool Equals(object? obj) => obj is BigRational r && Equals(r);

    public override int GetHashCode() => HashCode.Combine(Numerator, Denominator);

    public static bool operator ==(BigRational a, BigRational b) => a.Equals(b);
    public static bool operator !=(BigRational a, BigRational b) => !a.Equals(b);
    public static bool operator <(BigRational a, BigRational b) => a.CompareTo(b) < 0;
    public static bool operator >(BigRational a, BigRational b) => a.CompareTo(b) > 0;
    public static bool operator <=(BigRational a, BigRational b) => a.CompareTo(b) <= 0;
    public static bool operator >=(BigRational a, BigRational b) => a.CompareTo(b) >= 0;

    public static BigRational operator -(BigRational r) => Negate(r);

    public static BigRational operator +(BigRational a, BigRational b) =>
        new(a.Numerator * b.Denominator + b.Numerator * a.Denominator, a.Denominator * b.Denominator);

    public static BigRational operator -(BigRational a, BigRational b) =>
        new(a.Numerator * b.Denominator - b.Numerator * a.Denominator, a.Denominator * b.Denominator);

    public static BigRational operator *(BigRational a, BigRational b) =>
        new(a.Numerator * b.Numerator, a.Denominator * b.Denominator);

    public static BigRational operator /(BigRational a, BigRational b) =>
        new(a.Numerator * b.Denominator, a.Denominator * b.Numerator);

    public static implicit operator BigRational(int value) => new(value);
    public static implicit operator BigRational(long value) => new(value);
    public static implicit operator BigRational(BigInteger value) => new(value);

    public static explicit operator double(BigRational value)
    {
        var d = (double)value.Numerator / (double)value.Denominator;
        // Both parts beyond double range give NaN; their logarithms still give the quotient.
        return double.IsNaN(d)
            ? value.Sign * Math.Exp(BigInteger.Log(BigInteger.Abs(value.Numerator)) - BigInteger.Log(value.Denominator))
            : d;
    }

    public static explicit operator decimal(BigRational value) => (decimal)value.Numerator / (decimal)value.Denominator;
}
