/*
 * Simulation settings: a six-way comparison, whether a sample proportion or mean is taken, and
 * which quantity is derived, from sums and extremes to the raw tuple.
 */
namespace Meldero.Engine.Leibniz.Simulation;

public enum ComparisonOp
{
    GreaterOrEqual,
    Greater,
    Equal,
    LessOrEqual,
    Less,
    NotEqual
}

public enum SampleStatistic
{
    SampleProportion,
    SampleMean
}

public enum DerivedQuantity
{
    Sum,
    CountOfTarget,
    Max,
    Min,
    Range,
    Mean,
    RawTuple
}
