/*
 * Immutable record pairing one outcome's observed count and frequency with its theoretical
 * probability.
 */
namespace Meldero.Engine.Leibniz.Simulation;

public sealed record OutcomeTally(
    string Key,
    decimal? Value,
    long Count,
    decimal RelativeFrequency,
    TheoryProbability Theory,
    decimal? Discrepancy);
