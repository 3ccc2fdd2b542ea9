using System.Numerics;

namespace Meldero.Engine.Leibniz.NumericalMethods;

/// <summary>
/// A finite sum of f over the whole numbers of a range.
/// </summary>
internal static class Summation
{
    /// <summary>f(from) + f(from + 1) + … + f(to); a range with to below from is empty and sums to 0.</summary>
    public static double Sum(Func<double, double> f, BigInteger from, BigInteger to, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(f);
        double total = 0.0;
        for (BigInteger x = from; x <= to; x++)
        {
            total += f((double)x);
            ct.ThrowIfCancellationRequested();
        }
        return total;
    }
}
