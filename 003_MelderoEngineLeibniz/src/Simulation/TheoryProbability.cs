/*
 * Holds a probability as an exact reduced big-integer fraction plus a decimal computed once. All
 * instances come through FromRatio, which puts the sign on the numerator, divides out the GCD and
 * rounds via RationalToDecimal, so record equality treats 2/4 and 1/2 as equal.
 */
using System.Numerics;

namespace Meldero.Engine.Leibniz.Simulation;

public sealed record TheoryProbability
{
    public static TheoryProbability Zero { get; } = FromRatio(BigInteger.Zero, BigInteger.One);
    public static TheoryProbability One { get; } = FromRatio(BigInteger.One, BigInteger.One);

    private readonly BigInteger _numerator;
    private readonly BigInteger _denominator;
    private readonly decimal _value;

    private TheoryProbability(BigInteger numerator, BigInteger denominator, decimal value)
    {
        _numerator = numerator;
        _denominator = denominator;
        _value = value;
    }

    public BigInteger Numerator => _numerator;
    public BigInteger Denominator => _denominator;
    public decimal Value => _value;

    public static TheoryProbability FromRatio(BigInteger numerator, BigInteger denominator)
    {
        if (denominator.IsZero)
            throw new ArgumentException("denominator must be non-zero", nameof(denominator));

        // Keeps the denominator positive, so 1/-2 becomes -1/2.
        if (denominator.Sign < 0)
        {
            numerator = -numerator;
            denominator = -denominator;
        }

        // For a zero numerator g equals the denominator, so 0/5 reduces to 0/1.
        BigInteger g = BigInteger.GreatestCommonDivisor(BigInteger.Abs(numerator), denominator);
        if (g > BigInteger.One)
        {
            numerator /= g;
            denominator /= g;
        }

        decimal value = RationalToDecimal(numerator, denominator);
        return new TheoryProbability(numerator, denominator, value);
    }

    private static decimal RationalToDecimal(BigInteger numerator, BigInteger denominator)
    {
        bool negative = numerator.Sign < 0;
        BigInteger absNum = BigInteger.Abs(numerator);

        BigInteger scale = BigInteger.Pow(10, 28);
        // Adding half the denominator rounds half up at 28 places, so 1/3 gives 28 threes.
        BigInteger scaled = (absNum * scale + denominator / 2) / denominator;

        BigInteger whole = scaled / scale;
        BigInteger frac = scaled % scale;

        // Casting whole throws OverflowException if the integer part exceeds decimal's range.
        decimal result = (decimal)whole + (decimal)frac / (decimal)scale;
        return negative ? -result : result;
    }
}
