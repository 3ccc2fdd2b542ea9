namespace Meldero.Engine.Leibniz.Simulation;

/// <summary>
/// The exact distribution of the derived quantity and the event probability; a missing part
/// names its reason in UnavailableReason.
/// </summary>
public sealed record TheoryResult(
    bool HasPmf,
    IReadOnlyList<TheoryOutcome> Pmf,
    bool HasEventProbability,
    TheoryProbability? EventProbability,
    string? UnavailableReason);

/// <summary>One outcome of the derived quantity with its exact probability.</summary>
public sealed record TheoryOutcome(decimal Outcome, TheoryProbability Probability);
