namespace Meldero.Engine.Leibniz.Simulation;

/// <summary>
/// A run's state at one moment: tallies (or histogram bins when the support is too wide), the
/// event hit rate, the convergence series and the largest deviation from theory.
/// </summary>
public sealed record SimulationSnapshot(
    long Trials,
    int Seed,
    bool HistogramTruncated,
    IReadOnlyList<OutcomeTally> Outcomes,
    IReadOnlyList<HistogramBin> Histogram,
    EventSnapshot? Event,
    IReadOnlyList<ConvergencePoint> Convergence,
    decimal? FocusTheory,
    decimal? MaxDeviation);

/// <summary>Observed event successes beside the exact event probability, when theory has one.</summary>
public sealed record EventSnapshot(
    long Successes,
    long Trials,
    decimal RelativeFrequency,
    TheoryProbability? Theory,
    decimal? Discrepancy);

/// <summary>One histogram bin over [Lower, Upper).</summary>
public sealed record HistogramBin(decimal Lower, decimal Upper, long Count, decimal RelativeFrequency);

/// <summary>The running estimate after a number of trials.</summary>
public sealed record ConvergencePoint(long Trials, decimal Estimate);
