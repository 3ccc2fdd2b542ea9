namespace Meldero.Engine.Leibniz.Statistics;

/// <summary>
/// Represents a single statistics function: its descriptor paired with
/// the delegate that executes it.
/// </summary>
public sealed record StatisticsFunctionEntry(
    FunctionDescriptor Descriptor,
    StatisticsFunction Body);
