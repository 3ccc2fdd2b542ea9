using Meldero.Engine.Leibniz;
using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Tape.Reactive;

/// <summary>
/// Progress notification emitted during a propagation pass, once for each recomputed node.
/// Hosts subscribe to this event to drive UI status lines and progress overlays.
/// </summary>
public sealed class RecomputeProgressEventArgs : EventArgs
{
    /// <summary>Constructs a progress event for the supplied node, index, and totals.</summary>
    public RecomputeProgressEventArgs(TapeEntryId entryId, int index, int total, Value? newValue)
    {
        // The index runs from 1 to total. Poisoned nodes are not part of the total.
        this.EntryId = entryId;
        this.Index = index;
        this.Total = total;
        this.NewValue = newValue;
    }

    /// <summary>The node that just finished recomputing.</summary>
    public TapeEntryId EntryId { get; }

    /// <summary>1-based position in the propagation order.</summary>
    public int Index { get; }

    /// <summary>Total number of nodes in this propagation batch.</summary>
    public int Total { get; }

    /// <summary>The newly evaluated value, or null if the host's evaluator returned nothing.</summary>
    public Value? NewValue { get; }
}
