namespace Meldero.Engine.Leibniz.Simulation;

/// <summary>
/// The aggregated output of a sampling-distribution run — every replication's
/// computed statistic, plus the configuration that produced them.
/// </summary>
/// <param name="Statistic">The statistic that was computed.</param>
/// <param name="SampleSize">The sample size drawn for each replication.</param>
/// <param name="Replications">The number of replications performed.</param>
/// <param name="Seed">The base seed used for the run.</param>
/// <param name="Statistics">One statistic per replication, in replication order.</param>
public sealed record SamplingDistributionResult(
    SampleStatistic Statistic,
    int SampleSize,
    int Replications,
    int Seed,
    IReadOnlyList<decimal> Statistics
);

/// <summary>
/// The raw output of a single simulator trial: the values drawn within it, with
/// none of the statistical aggregation applied. See <see cref="SimulationRunLog" />.
/// </summary>
/// <param name="Trial">The index of the trial this record belongs to.</param>
/// <param name="Draws">The values drawn within this trial.</param>
/// <param name="Labels">The labels of the values drawn within this trial.</param>
public sealed record RawTrial(
    long Trial,
    IReadOnlyList<decimal> Draws,
    IReadOnlyList<string> Labels
);

/// <summary>
/// The raw record of a single simulator execution.
/// </summary>
/// <remarks>
/// It captures the draws behind an aggregated result, unaggregated, so a result can
/// be traced back to the underlying data. Each <see cref="RawTrial" /> records its
/// trial index.
/// </remarks>
/// <param name="Trials">The raw record of each recorded trial, in trial order.</param>
/// <param name="Truncated">
/// <see langword="true" /> when fewer trials were recorded than were requested.
/// </param>
public sealed record SimulationRunLog(
    IReadOnlyList<RawTrial> Trials,
    bool Truncated
);
