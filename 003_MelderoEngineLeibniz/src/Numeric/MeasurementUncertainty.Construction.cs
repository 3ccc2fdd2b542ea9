/*
 * Stores the given sigma and distribution unchanged, with no range check; an exact measurement
 * pairs zero sigma with the normal distribution.
 */
using System.Numerics;

namespace Meldero.Engine.Leibniz.Numeric;

public readonly partial struct MeasurementUncertainty<T>
{
    public MeasurementUncertainty(T sigma, Distribution distribution)
    {
        Sigma = sigma;
        Distribution = distribution;
    }

    /// <summary>Zero sigma: an exact measurement.</summary>
    public static MeasurementUncertainty<T> None => new(T.Zero, Distribution.Normal);
}
