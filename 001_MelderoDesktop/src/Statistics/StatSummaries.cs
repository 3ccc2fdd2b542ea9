using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.Statistics;

/// <summary>The 1-variable table of one list, each figure from Leibniz's descriptive statistics.</summary>
public sealed record OneVarSummary(int N, decimal? Mean, decimal? SumX, decimal? SumX2, decimal? SampleSd,
    decimal? PopulationSd, decimal? Min, decimal? Q1, decimal? Median, decimal? Q3, decimal? Max, decimal? Range)
{
    /// <summary>Null for an empty list; a figure the engine cannot give (sₓ of one value) stays null.</summary>
    public static OneVarSummary? Of(StatisticsEngine engine, IReadOnlyList<decimal> data)
    {
        if (data.Count == 0)
            return null;
        var list = StatisticsEngine.List(data);
        decimal? F(string name) => Summaries.Scalar(engine, name, list);
        return new OneVarSummary(data.Count, F("mean"), F("sum_stat"), F("sumx2"), F("stddev_s"), F("stddev_p"),
            F("min_stat"), F("q1"), F("median"), F("q3"), F("max_stat"), F("range_stat"));
    }
}

/// <summary>The 2-variable table of a pair of lists of one length.</summary>
public sealed record TwoVarSummary(int N, decimal? MeanX, decimal? SumX, decimal? SumX2, decimal? SampleSdX,
    decimal? MeanY, decimal? SumY, decimal? SumY2, decimal? SampleSdY, decimal? SumXY, decimal? R)
{
    /// <summary>Null unless both lists hold values and have the same length.</summary>
    public static TwoVarSummary? Of(StatisticsEngine engine, IReadOnlyList<decimal> x, IReadOnlyList<decimal> y)
    {
        if (x.Count == 0 || x.Count != y.Count)
            return null;
        var lx = StatisticsEngine.List(x);
        var ly = StatisticsEngine.List(y);
        return new TwoVarSummary(x.Count,
            Summaries.Scalar(engine, "mean", lx), Summaries.Scalar(engine, "sum_stat", lx),
            Summaries.Scalar(engine, "sumx2", lx), Summaries.Scalar(engine, "stddev_s", lx),
            Summaries.Scalar(engine, "mean", ly), Summaries.Scalar(engine, "sum_stat", ly),
            Summaries.Scalar(engine, "sumx2", ly), Summaries.Scalar(engine, "stddev_s", ly),
            Summaries.Scalar(engine, "sumxy", lx, ly), Summaries.Scalar(engine, "pearson_r", lx, ly));
    }
}

internal static class Summaries
{
    public static decimal? Scalar(StatisticsEngine engine, string name, params Value[] args)
    {
        var r = engine.Invoke(name, args.ToList());
        return r.Success && r.Value.Kind == ValueKind.Decimal ? r.Value.AsDecimal : null;
    }
}
