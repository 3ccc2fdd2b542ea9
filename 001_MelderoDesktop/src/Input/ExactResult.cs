/*
 * Holds an exact numeric result as an integer, a fraction, or a surd (coefficient times the square
 * root of a radicand). The private constructor means instances come only from the static
 * factories, which also fill the preformatted Headline text. TryGetDecimal gives a decimal
 * approximation, and ToEchoNodes renders the value as SchoolEchoNode pieces for display. Fraction
 * makes the denominator positive and turns a denominator of one into an Integer result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;

namespace Meldero.Desktop.Input;

/// <summary>
/// Exact rational or surd result.
/// Decimal is only a display approximation; ratios and surds are stronger truth.
/// </summary>
public sealed class ExactResult
{
    /// <summary>
    /// Fields a kind does not use are filled with fixed values: Integer stores denominator 1 and
    /// zero surd parts, and Surd stores numerator 0 and denominator 1.
    /// </summary>
    private ExactResult(
        ExactResultKind kind,
        string headline,
        BigInteger numerator,
        BigInteger denominator,
        BigInteger surdCoefficient,
        BigInteger surdRadicand)
    {
        Kind = kind;
        Headline = headline;
        Numerator = numerator;
        Denominator = denominator;
        SurdCoefficient = surdCoefficient;
        SurdRadicand = surdRadicand;
    }

    public ExactResultKind Kind { get; }
    public string Headline { get; }
    public BigInteger Numerator { get; }
    public BigInteger Denominator { get; }
    public BigInteger SurdCoefficient { get; }
    public BigInteger SurdRadicand { get; }

    public bool TryGetDecimal(out decimal value)
    {
        // When the method returns false, value is left at zero.
        value = 0m;
        try
        {
            switch (Kind)
            {
                case ExactResultKind.Integer:
                    value = (decimal)Numerator;
                    return true;
                case ExactResultKind.Fraction:
                    // Decimal division rounds to about 28 significant digits, so 1/3 becomes
                    // 0.3333… rather than an exact value.
                    value = (decimal)Numerator / (decimal)Denominator;
                    return true;
                case ExactResultKind.Surd:
                    // The square root is taken in double, so the result is approximate; for
                    // example 2√3 gives 2 × 1.7320508… ≈ 3.4641016. Casts that fall outside
                    // decimal's range throw OverflowException, which the catch below turns into
                    // false.
                    value = (decimal)SurdCoefficient * (decimal)Math.Sqrt((double)SurdRadicand);
                    return true;
                default:
                    return false;
            }
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    public IReadOnlyList<SchoolEchoNode> ToEchoNodes()
    {
        var culture = CultureInfo.InvariantCulture;
        switch (Kind)
        {
            case ExactResultKind.Fraction:
                return new SchoolEchoNode[]
                {
                    new SchoolEchoNode.Fraction(
                        new SchoolEchoNode[] {new SchoolEchoNode.Run(Numerator.ToString(culture), EchoTokenKind.Number)},
                        new SchoolEchoNode[] {new SchoolEchoNode.Run(Denominator.ToString(culture), EchoTokenKind.Number)})
                };
            case ExactResultKind.Surd:
                var pieces = new List<SchoolEchoNode>(2);
                // A coefficient of one is left out, which matches the Headline format built in
                // Surd.
                if (!SurdCoefficient.IsOne)
                    pieces.Add(new SchoolEchoNode.Run(SurdCoefficient.ToString(culture), EchoTokenKind.Number));
                pieces.Add(new SchoolEchoNode.Root(
                    new SchoolEchoNode[] {new SchoolEchoNode.Run(SurdRadicand.ToString(culture), EchoTokenKind.Number)}));
                return pieces;
            default:
                // Integers, and any other kind, are shown as a single number run of the Headline.
                return new SchoolEchoNode[] {new SchoolEchoNode.Run(Headline, EchoTokenKind.Number)};
        }
    }

    public static ExactResult Integer(BigInteger value)
        => new(ExactResultKind.Integer, value.ToString(CultureInfo.InvariantCulture), value, BigInteger.One, BigInteger.Zero, BigInteger.Zero);

    public static ExactResult Fraction(BigInteger numerator, BigInteger denominator)
    {
        if (denominator.IsZero)
            throw new ArgumentException("Exact fraction denominator must be non-zero.", nameof(denominator));
        // The sign is moved onto the numerator, so 3/-4 is stored as -3/4. No common factors are
        // removed, so 2/4 stays 2/4.
        if (denominator.Sign < 0)
        {
            numerator = -numerator;
            denominator = -denominator;
        }
        // For example, Fraction(-5, -1) becomes 5/1 after the sign step and is returned as
        // Integer(5).
        if (denominator.IsOne)
            return Integer(numerator);
        var headline = numerator.ToString(CultureInfo.InvariantCulture) + "/" +
                       denominator.ToString(CultureInfo.InvariantCulture);
        return new ExactResult(ExactResultKind.Fraction, headline, numerator, denominator, BigInteger.Zero, BigInteger.Zero);
    }

    public static ExactResult Surd(BigInteger coefficient, BigInteger radicand)
    {
        // Surd(3, 2) produces "3√2", and Surd(1, 5) produces "√5".
        var text = (coefficient.IsOne
            ? string.Empty
            : coefficient.ToString(CultureInfo.InvariantCulture)) +
            "√" + radicand.ToString(CultureInfo.InvariantCulture);
        return new ExactResult(ExactResultKind.Surd, text, BigInteger.Zero, BigInteger.One, coefficient, radicand);
    }
}
