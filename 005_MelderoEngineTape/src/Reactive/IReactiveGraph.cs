using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Tape.Reactive;

/// <summary>
/// Source-agnostic reactive graph contract.
/// <para>
/// <b>Scope.</b> Covers the two concerns that any PatchableThing-shaped host can share verbatim:
/// (a) structural cycle detection under the `addEdges`-then-`DetectCycle` discipline that
/// Arity's <c>always</c> blocks depend on (cycle on ADD, not on VALUE); and
/// (b) dirty marking + topological propagation so that mutations cascade downstream in
/// dependency order on demand.
/// </para>
/// <para>
/// <b>What it deliberately does not cover.</b> Persistence (host decides cast / json /
/// document topology), change detection (host decides per-kind typed equality), and
/// per-mutation oplog emission (host owns its own oplog family). Meldero-Framework's particle
/// cells, Arity's records, Classificer's classifier nodes, and the shared
/// <c>Meldero.Engine.Tape.Reactive.ReactiveGraph</c> used by Meldero-Orbit each plug in via this
/// interface; reshuffling them onto the unified graph is not done here.
/// </para>
/// </summary>
public interface IReactiveGraph
{
    /// <summary>
    /// Raised after each node is recomputed during a propagation pass, carrying the node, its
    /// position in the pass, and the newly evaluated value.
    /// </summary>
    event EventHandler<RecomputeProgressEventArgs>? RecomputeProgress;

    /// <summary>Raised when adding a node or rule, propagating, or checking rules finds a cycle.</summary>
    event EventHandler<CycleDetectionResult>? CycleDetected;

    /// <summary>
    /// Registers a derived node and adds the declared dependency edges, then runs cycle
    /// detection <B>before</B> evaluation. Catching the cycle here is the
    /// `always add / check → new cycle → accept` discipline that lets Arity-derived stores
    /// import cyclic <c>.cast</c> replays without injecting any value into the subgraph.
    /// </summary>
    CycleDetectionResult AddNode(TapeEntryId id, IrExpression expression, IReadOnlyCollection<TapeEntryId> dependsOn);

    /// <summary>
    /// Registers an <c>always</c>-style rule: a node whose <paramref name="condition"/> is
    /// re-evaluated on every dependency change, with an <paramref name="action"/> of
    /// <see cref="IrStatement"/>s that fires when the condition turns truthy. The graph still
    /// participates in cycle detection and topological propagation; the action firing is the
    /// host's concern (Arity's runtime executes the action statements via its sequence
    /// evaluator).
    /// </summary>
    CycleDetectionResult AddRule(
        TapeEntryId id,
        IrExpression condition,
        IReadOnlyList<IrStatement> action,
        IReadOnlyCollection<TapeEntryId> dependsOn,
        string? ruleName = null);

    /// <summary>Removes a node and every edge incident to it.</summary>
    bool RemoveNode(TapeEntryId id);

    /// <summary>Removes every node and edge.</summary>
    void Clear();

    /// <summary>Returns whether the identifier is currently in the graph.</summary>
    bool Contains(TapeEntryId id);

    /// <summary>Direct downstream dependents of <paramref name="id"/> (one outgoing edge deep).</summary>
    IReadOnlyCollection<TapeEntryId> DirectDependents(TapeEntryId id);

    /// <summary>
    /// Looks up a node's most recently recomputed value without forcing re-evaluation. Returns
    /// false when the id is unknown; the value is null when the node has never been evaluated.
    /// </summary>
    bool TryGetNodeValue(TapeEntryId id, out Value? value);

    /// <summary>Marks a node as dirty; the next <see cref="Propagate"/> call will recompute it and any descendants.</summary>
    void Mark(TapeEntryId id, bool dirty = true);

    /// <summary>
    /// Runs three-colour DFS from a root and returns the cycle path if any back-edge is
    /// detected. The host calls this when wiring up <c>always</c> blocks and treats the
    /// returned <see cref="CycleDetectionResult"/> as the acceptance signal.
    /// </summary>
    CycleDetectionResult DetectCycle(TapeEntryId root);

    /// <summary>
    /// Recomputes dirty nodes in topological order, then clears the dirty flags of the affected nodes.
    /// Any cycles found inside the affected subgraph short-circuit recomputing just that
    /// subtree and return a poisoned outcome; clean subtrees still recompute.
    /// </summary>
    RecomputeOutcome Propagate();

    /// <summary>
    /// Forces a check of all (or only the named) rule-nodes registered via
    /// <see cref="AddRule"/>. Evaluates each rule's condition; truthy rules have their
    /// <c>action</c> dispatched via the host-installed hook on <see cref="ReactiveGraph"/>.
    /// Trigger this from a host's dependency-change handler so <c>always</c> blocks fire
    /// on every mutation per Thing-interface.md §1 and §7.
    /// </summary>
    RecomputeOutcome Check(string? ruleName = null);

    /// <summary>Snapshot of every node identifier and directed edge (producer to consumer).</summary>
    ReactiveGraphSnapshot Snapshot();
}
