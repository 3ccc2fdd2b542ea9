using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Tape.Reactive;

/// <summary>
/// Three-colour marker used by DFS-based cycle detection (PatchableThing §6.1).
/// </summary>
public enum NodeColor
{
    /// <summary>Unvisited.</summary>
    White,
    /// <summary>In the current DFS stack; a back-edge to a Grey node is the cycle signal.</summary>
    Grey,
    /// <summary>Fully explored; nothing reachable from this node is on the current stack.</summary>
    Black,
}

/// <summary>
/// Role of a graph node: a regular cell, an <c>always</c> rule, or a named <c>rule</c>
/// (the three declaration kinds from <c>arity.md</c> §7.1).
/// </summary>
public enum ReactiveNodeRole
{
    /// <summary>Data cell; expression evaluates to a value.</summary>
    Entry,
    /// <summary>Anonymous <c>always</c> block; conditional that fires statements.</summary>
    Always,
    /// <summary>Named <c>rule</c>; invokable via <c>check X</c>.</summary>
    Rule,
    /// <summary>Test assertion (<c>assert</c>); evaluated by the test runner, not the input flow.</summary>
    Assert,
}

/// <summary>
/// Vertex in the reactive dependency graph (PatchableThing §6.1). The node <b>owns its
/// expression and cached value</b> but <b>holds no references</b> to other nodes; the
/// graph owns the edge set so cycles surface as structural lookup failures rather than
/// reference cycles.
/// </summary>
public sealed class ReactiveNode
{
    /// <summary>
    /// Constructs a node with the supplied identity, expression, and role. Callers typically
    /// obtain instances via <see cref="ReactiveGraph.AddNode"/> rather than constructing
    /// directly.
    /// </summary>
    public ReactiveNode(TapeEntryId id, IrExpression? expression, ReactiveNodeRole role)
    {
        // The colour starts as White, its default value, and the graph resets it before each
        // search.
        Id = id;
        Expression = expression;
        Role = role;
    }

    /// <summary>The opaque tape-entry identity for this node.</summary>
    public TapeEntryId Id { get; }

    /// <summary>The node's expression; null until the host supplies one.</summary>
    public IrExpression? Expression { get; set; }

    /// <summary>Role of the node within the dependency graph.</summary>
    public ReactiveNodeRole Role { get; }

    /// <summary>Three-colour DFS marker; mutated by <see cref="ReactiveGraph"/> only.</summary>
    public NodeColor Color { get; set; }

    /// <summary>Most recently evaluated value, or null when the node has not been evaluated.</summary>
    public Value? CurrentValue { get; set; }

    /// <summary>Wall-clock time of the last evaluation; useful for diagnostics and oplog stamping.</summary>
    public DateTime LastEvaluated { get; set; }

    /// <summary>
    /// Action statements run by a host <c>always</c> block when its condition holds (per
    /// <c>arity.md</c> §7.2). Populated for role <see cref="ReactiveNodeRole.Always"/> and
    /// <see cref="ReactiveNodeRole.Rule"/>; null otherwise.
    /// </summary>
    public IReadOnlyList<IrStatement>? Action { get; set; }

    /// <summary>Stable rule name for named rules (e.g. <c>flink</c>); null for anonymous <c>always</c> blocks and non-rule nodes.</summary>
    public string? RuleName { get; set; }

    /// <summary>
    /// Activation flag per <c>arity.md</c> §7.2. Anonymous <c>always</c> blocks are registered
    /// with this set to <c>true</c>; named <c>rule</c> declarations start as <c>false</c> and
    /// become <c>true</c> once they are checked by name.
    /// </summary>
    public bool IsSettled { get; set; }
}
