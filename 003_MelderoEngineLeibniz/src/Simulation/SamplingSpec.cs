namespace Meldero.Engine.Leibniz.Simulation;

/// <summary>Monte Carlo sampling-space experiment; sub-trials reuse <see cref="ExperimentSpec"/> and native <see cref="NativeEvent"/>.</summary>
public sealed record SamplingSpec(
    ExperimentSpec SubExperiment,
    int SampleSize,
    int Replications,
    SampleStatistic Statistic,
    int Seed = 12345,
    NativeEvent? ProportionEvent = null)
{
    /// <summary>Upper bound on <see cref="SampleSize"/> per sub-trial.</summary>
    public const int MaxSampleSize = 10_000_000;

    /// <summary>Upper bound on <see cref="Replications"/>.</summary>
    public const int MaxReplications = 1_000_000;
}
