using System.Globalization;
using System.Numerics;

namespace Meldero.Engine.Spreadsheet.Exact;

/// <summary>An exact integer or fractional representation already present in an engine value.</summary>
public sealed class ExactProjection
{
    private ExactProjection(ExactProjectionKind kind, BigInteger numerator, BigInteger denominator, string text)
    {
        Kind = kind;
        Numerator = numerator;
        Denominator = denominator;
        Text = text;
    }

    /// <summary>The exact projection shape.</summary>
    public ExactProjectionKind Kind { get; }

    /// <summary>The reduced numerator.</summary>
    public BigInteger Numerator { get; }

    /// <summary>The positive reduced denominator.</summary>
    public BigInteger Denominator { get; }

    /// <summary>The canonical text form.</summary>
    public string Text { get; }

    /// <summary>Whether the projection is an integer.</summary>
    public bool IsInteger => Kind is ExactProjectionKind.Integer;

    /// <summary>Creates an exact integer projection.</summary>
    public static ExactProjection Integer(BigInteger value) =>
        new(ExactProjectionKind.Integer, value, BigInteger.One, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>Creates a reduced fractional projection.</summary>
    public static ExactProjection Fraction(BigInteger numerator, BigInteger denominator)
    {
        // No gcd is taken here, so the caller supplies a reduced pair. 2/4 would stay as the text
        // "2/4".
        if (denominator.IsZero)
            throw new ArgumentException("Exact fraction denominator must be non-zero.", nameof(denominator));

        // The sign moves to the numerator, so the denominator is always positive and 3/-4 becomes
        // -3/4.
        if (denominator.Sign < 0)
        {
            numerator = -numerator;
            denominator = -denominator;
        }

        // This check runs after the sign is normalized, so a denominator of -1 also yields an
        // integer and 5/-1 becomes -5.
        if (denominator.IsOne)
            return Integer(numerator);

        var text = numerator.ToString(CultureInfo.InvariantCulture)
            + "/"
            + denominator.ToString(CultureInfo.InvariantCulture);
        return new ExactProjection(ExactProjectionKind.Fraction, numerator, denominator, text);
    }
}
