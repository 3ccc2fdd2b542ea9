/*
 * Declares a dependency graph over tape entries, keyed by TapeEntryId. Plain nodes and rules are
 * added with the ids they depend on, and each addition returns a CycleDetectionResult. Values are
 * read back per id, and Mark sets a node's dirty flag. Propagate and Check each return a
 * RecomputeOutcome, and progress and detected cycles are also raised as events.
 */
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Tape.Reactive;

public interface IReactiveGraph
{
    CycleDetectionResult AddNode(
        TapeEntryId id,
        IrExpression expression,
        IReadOnlyCollection<TapeEntryId> dependsOn);

    /// <summary>
    /// ruleName defaults to null, so a rule can be added without a name.
    /// </summary>
    CycleDetectionResult AddRule(
        TapeEntryId id,
        IrExpression condition,
        IReadOnlyList<IrStatement> action,
        IReadOnlyCollection<TapeEntryId> dependsOn,
        string? ruleName = null);

    bool RemoveNode(TapeEntryId id);
    bool Contains(TapeEntryId id);
    bool TryGetNodeValue(TapeEntryId id, out Value? value);
    void Mark(TapeEntryId id, bool dirty);
    CycleDetectionResult DetectCycle(TapeEntryId root);
    RecomputeOutcome Propagate();
    RecomputeOutcome Check(string? ruleName = null);
    ReactiveGraphSnapshot Snapshot();

    event EventHandler<RecomputeProgressEventArgs>? RecomputeProgress;
    event EventHandler<CycleDetectionResult>? CycleDetected;
}

public enum ReactiveNodeRole
{
    Entry,
    AlwaysRule,
    NamedRule,
}

public enum NodeColor { White, Grey, Black }
