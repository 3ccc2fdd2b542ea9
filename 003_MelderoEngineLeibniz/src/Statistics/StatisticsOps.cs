/*
 * Gives the signature shared by statistics functions and string keys that name each statistics
 * category, from descriptive to time series.
 */
namespace Meldero.Engine.Leibniz.Statistics;

public delegate EngineResult<Value> StatisticsFunction(IReadOnlyList<Value> args);

/// <summary>
/// Each key is "stats." followed by a lowercase category name, so all eight keys are distinct.
/// </summary>
internal static class StatisticsOps
{
    public const string Descriptive = "stats.descriptive";

    public const string TwoVariable = "stats.twovariable";

    public const string Multivariate = "stats.multivariate";

    public const string Distributions = "stats.distributions";

    public const string Hypothesis = "stats.hypothesis";

    public const string Anova = "stats.anova";

    public const string NonParametric = "stats.nonparametric";

    public const string TimeSeries = "stats.timeseries";
}
