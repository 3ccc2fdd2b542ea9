using Meldero.Engine.Leibniz;
using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Tape.Reactive;

/// <summary>
/// Outcome of a propagation pass. Carries any cycle detection findings alongside the list of
/// nodes that were recomputed in topological order; poisoned nodes are reported in
/// <see cref="CycleDetectionResult"/> rather than as recomputed entries.
/// </summary>
public sealed class RecomputeOutcome
{
    /// <summary>Constructs an outcome with the recomputed list and the cycle result observed during the pass.</summary>
    public RecomputeOutcome(IReadOnlyList<TapeEntryId> recomputedInOrder, CycleDetectionResult cycle)
    {
        // The list is stored as given, not copied. Propagate passes in the same list it used as
        // the evaluation order.
        this.RecomputedInOrder = recomputedInOrder;
        this.Cycle = cycle;
    }

    /// <summary>Nodes that were re-evaluated, in the order they were evaluated.</summary>
    public IReadOnlyList<TapeEntryId> RecomputedInOrder { get; }

    /// <summary>Cycle found during detection; <see cref="CycleDetectionResult.None"/> when the graph was clean.</summary>
    public CycleDetectionResult Cycle { get; }

    /// <summary>Convenience factory for a clean pass that recomputed the supplied nodes.</summary>
    public static RecomputeOutcome Clean(IReadOnlyList<TapeEntryId> recomputed) => new(recomputed, CycleDetectionResult.None);
}
