namespace Meldero.Engine.Leibniz.Simulation;

/// <summary>
/// Which sampler generates each trial. Categorical covers two-outcome, coin, die,
/// n-outcome, and Mendel-style experiments (one draw per trial, weighted). Urn covers
/// finite marbles without/with replacement.
/// </summary>
public enum SamplerKind
{
    WeightedCategorical,
    Urn
}

/// <summary>
/// A single target event resolved relative to a sub-experiment’s sampling space
/// (one trial’s derived value). COUNT / TARGET:&lt;label&gt; / NUMERIC:&lt;operator&gt;&lt;n&gt;.
/// </summary>
public sealed record NativeEvent(DerivedQuantity Quantity, ComparisonOp Op, decimal Constant, string? TargetLabel = null);

/// <summary>
/// Typed experiment model shared by Leibniz executions and native sub-experiments.
/// </summary>
public sealed record ExperimentSpec(
    SamplerKind Kind,
    IReadOnlyList<Category> Categories,
    IReadOnlyList<UrnItem> UrnItems,
    int DrawsPerTrial,
    bool WithReplacement,
    DerivedQuantity Derived,
    string? TargetLabel = null,
    NativeEvent? Event = null)
{
    /// <summary>
    /// Always passes WithReplacement as true and leaves UrnItems empty, so the weights in
    /// Categories alone define each draw.
    /// </summary>
    public static ExperimentSpec Categorical(IReadOnlyList<Category> categories, int drawsPerTrial,
        DerivedQuantity derived, string? targetLabel = null, NativeEvent? evt = null)
        => new(SamplerKind.WeightedCategorical, categories, Array.Empty<UrnItem>(),
            drawsPerTrial, true, derived, targetLabel, evt);

    /// <summary>
    /// Leaves Categories empty and passes the replacement choice through unchanged. Without
    /// replacement, DrawsPerTrial cannot exceed the number of items the urn holds.
    /// </summary>
    public static ExperimentSpec Urn(IReadOnlyList<UrnItem> items, int drawsPerTrial, bool withReplacement,
        DerivedQuantity derived, string? targetLabel = null, NativeEvent? evt = null)
        => new(SamplerKind.Urn, Array.Empty<Category>(), items,
            drawsPerTrial, withReplacement, derived, targetLabel, evt);
}

/// <summary>Orchestration parameters for the existing 1–3 trial path.</summary>
public sealed record RunOptions(
    int Trials,
    int Seed = 12345,
    decimal? FocusValue = null,
    int PerOutcomeSupportLimit = 50,
    decimal? BinWidth = null,
    int MaxLoggedTrials = 100000)
{
    /// <summary>
    /// Upper bound on Trials. The record itself does not enforce it.
    /// </summary>
    public const int MaxTrials = 100_000_000;
}
