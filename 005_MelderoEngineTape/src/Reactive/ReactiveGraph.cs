using System.Runtime.CompilerServices;
using Meldero.Build;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Tape.Reactive;

/// <summary>
/// Reactive cell graph with three-colour cycle detection and topological delta propagation.
/// The graph holds the dependency edges; a per-node
/// evaluator (supplied externally, typically by an Arity-Tape-equivalent context) recomputes
/// values.
/// <para>
/// Cycle detection is structural and <B>runs on graph construction</B>: when a caller adds
/// a node and its dependency edges, <see cref="AddNode"/> immediately reports any cycle in
/// the settled subgraph. Combined with the value-injection discipline (the host MUST NOT
/// inject a value for a cyclically-dependent node; the node's value cell stays unset), this
/// gives Arity's "accepted-but-inert" requirement on the structural side. The runtime side
/// - Arity's <c>EvalSeq</c> refuses to recompute a poisoned-value node - belongs to the
/// host context.
/// </para>
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed class ReactiveGraph
    : IReactiveGraph
{
    /// <summary>
    /// Registered nodes by id. GetOrCreate adds an entry here together with empty sets in _outEdges
    /// and _inEdges, so edge lookups on a registered id always find a set.
    /// </summary>
    private readonly Dictionary<TapeEntryId, ReactiveNode> _nodes = new();
    /// <summary>
    /// Edges from a producer to its consumers. Each edge is kept here and mirrored in _inEdges, and
    /// both sides must be updated together.
    /// </summary>
    private readonly Dictionary<TapeEntryId, HashSet<TapeEntryId>> _outEdges = new();
    private readonly Dictionary<TapeEntryId, HashSet<TapeEntryId>> _inEdges = new();
    /// <summary>
    /// Ids waiting for Propagate. Mark only adds ids that are already registered.
    /// </summary>
    private readonly HashSet<TapeEntryId> _dirty = new();
    /// <summary>
    /// Each rule name maps to a single id. Registering the same name again replaces the earlier id.
    /// </summary>
    private readonly Dictionary<string, TapeEntryId> _rulesByName = new();

    /// <summary>
    /// Host-supplied evaluator. Receives the node and is expected to set <see cref="ReactiveNode.CurrentValue"/>.
    /// When unset, propagation simply marks the topological ordering without recomputation;
    /// useful for unit tests of the structural pieces.
    /// </summary>
    public Func<ReactiveNode, Value?>? NodeEvaluator { get; set; }

    /// <summary>
    /// Host-supplied action dispatcher for nodes registered via <see cref="AddRule"/>. When
    /// the rule evaluator deems the rule truthy, the dispatcher is invoked with the rule
    /// node so the host (Arity, etc.) can execute the rule's <see cref="ReactiveNode.Action"/>
    /// statements. Without a dispatcher, <see cref="Check"/> reports the rule as activated
    /// but no host-side action fires; unit tests for structural behaviour remain effective.
    /// </summary>
    public Action<ReactiveNode>? RuleActionDispatcher { get; set; }

    /// <summary>
    /// Host-supplied condition evaluator for rule nodes. Receives the rule and returns
    /// truthy/falsy; the default implementation reads <see cref="ReactiveNode.CurrentValue"/>
    /// and treats only Bool true as activated. Hosts that need richer condition semantics
    /// (Arity's typed comparison evaluator, etc.) plug in here.
    /// </summary>
    public Func<ReactiveNode, bool>? RuleConditionEvaluator { get; set; }

    /// <inheritdoc />
    public event EventHandler<RecomputeProgressEventArgs>? RecomputeProgress;

    /// <inheritdoc />
    public event EventHandler<CycleDetectionResult>? CycleDetected;

    /// <inheritdoc />
    public CycleDetectionResult AddNode(TapeEntryId id, IrExpression expression, IReadOnlyCollection<TapeEntryId> dependsOn)
    {
        // An existing node keeps its original role. Only its expression is replaced, so re-adding
        // an Always id as an entry leaves it an Always node.
        GetOrCreate(id, ReactiveNodeRole.Entry).Expression = expression;
        SetDependencies(id, dependsOn);
        // Cycle detection runs after the edges are stored, so a cycle is reported and kept in the
        // graph rather than being rejected.
        return DetectAndAnnounce(id);
    }

    /// <inheritdoc />
    public CycleDetectionResult AddRule(
        TapeEntryId id,
        IrExpression condition,
        IReadOnlyList<IrStatement> action,
        IReadOnlyCollection<TapeEntryId> dependsOn,
        string? ruleName = null)
    {
        ArgumentNullException.ThrowIfNull(condition);
        ArgumentNullException.ThrowIfNull(action);

        // A name is what makes a rule. Without a name the node is an always block, which starts
        // settled and is picked up by a Check with no name.
        var role = ruleName is null ? ReactiveNodeRole.Always : ReactiveNodeRole.Rule;
        var node = GetOrCreate(id, role);
        if (node.Role == ReactiveNodeRole.Entry)
        {
            // An id first seen as an entry node takes on the rule role; its edge sets are kept.
            node = new ReactiveNode(id, null, role);
            _nodes[id] = node;
        }

        node.Expression = condition;
        node.Action = action;
        node.RuleName = ruleName;
        // Named rules start unsettled, so Check() with no name skips them until they have been
        // checked once by name.
        node.IsSettled = ruleName is null;
        // Rule nodes carry no constant value at registration. Whatever value the graph
        // produces flows from the condition evaluation inside Propagate / Check, which the
        // host installs via NodeEvaluator. Until the host runs it, CurrentValue stays null.
        SetDependencies(id, dependsOn);

        if (ruleName is not null)
        {
            // This overwrites any earlier rule with the same name. The earlier node stays in the
            // graph but can no longer be reached by name.
            _rulesByName[ruleName] = id;
        }

        return DetectAndAnnounce(id);
    }

    /// <inheritdoc />
    public bool RemoveNode(TapeEntryId id)
    {
        if (!_nodes.Remove(id, out var node))
        {
            return false;
        }

        if (node.RuleName is not null && _rulesByName.TryGetValue(node.RuleName, out var mappedId) && mappedId == id)
        {
            _rulesByName.Remove(node.RuleName);
        }

        // Incoming and outgoing edges are removed from both maps, so no other node keeps a link to
        // the removed id.
        if (_inEdges.Remove(id, out var preds))
        {
            foreach (var pred in preds)
            {
                _outEdges.GetValueOrDefault(pred)?.Remove(id);
            }
        }

        if (_outEdges.Remove(id, out var succs))
        {
            foreach (var succ in succs)
            {
                _inEdges.GetValueOrDefault(succ)?.Remove(id);
            }
        }

        _dirty.Remove(id);
        return true;
    }

    /// <inheritdoc />
    public void Clear()
    {
        _nodes.Clear();
        _outEdges.Clear();
        _inEdges.Clear();
        _dirty.Clear();
        _rulesByName.Clear();
    }

    /// <inheritdoc />
    public bool Contains(TapeEntryId id) => _nodes.ContainsKey(id);

    /// <inheritdoc />
    public IReadOnlyCollection<TapeEntryId> DirectDependents(TapeEntryId id)
        => _outEdges.TryGetValue(id, out var deps) ? deps.ToArray() : Array.Empty<TapeEntryId>();

    /// <inheritdoc />
    public bool TryGetNodeValue(TapeEntryId id, out Value? value)
    {
        if (_nodes.TryGetValue(id, out var node))
        {
            value = node.CurrentValue;
            return true;
        }

        value = null;
        return false;
    }

    /// <inheritdoc />
    public void Mark(TapeEntryId id, bool dirty = true)
    {
        if (!_nodes.ContainsKey(id))
        {
            return;
        }

        if (dirty)
        {
            _dirty.Add(id);
        }
        else
        {
            _dirty.Remove(id);
        }
    }

    /// <inheritdoc />
    public CycleDetectionResult DetectCycle(TapeEntryId root)
    {
        if (!_nodes.ContainsKey(root))
        {
            return CycleDetectionResult.None;
        }

        // Every colour is reset, not only the ones this root can reach. A black node left over
        // from an earlier search would otherwise hide a cycle.
        ResetColors();
        return DfsThreeColor(root);
    }

    /// <inheritdoc />
    public RecomputeOutcome Propagate()
    {
        if (_dirty.Count == 0)
        {
            return RecomputeOutcome.Clean(Array.Empty<TapeEntryId>());
        }

        // The dirty set is widened to everything downstream of it. If A is dirty and A→B→C, then
        // A, B and C are all recomputed.
        var affected = ClosureDownstream(_dirty);
        var cycleResult = DetectCycleWithin(affected);
        // When there is a cycle, the whole closure downstream of the cycle path is poisoned. Those
        // nodes are left out of the evaluation order, yet their dirty flags are still cleared
        // below.
        var poisoned = cycleResult.HasCycle
            ? CollectCycleAndDownstream(cycleResult)
            : new HashSet<TapeEntryId>();

        if (cycleResult.HasCycle)
        {
            CycleDetected?.Invoke(this, cycleResult);
        }

        var ordered = TopologicalOrder(affected, poisoned);
        var recomputed = EvaluateInOrder(ordered);

        // Clear dirty flags only on affected nodes; nodes outside the affected closure stay dirty.
        foreach (var id in affected)
        {
            _dirty.Remove(id);
        }

        // Only the first cycle found is reported, even if the affected set holds more than one.
        return new RecomputeOutcome(recomputed, cycleResult);
    }

    /// <inheritdoc />
    public RecomputeOutcome Check(string? ruleName = null)
    {
        List<ReactiveNode> rulesToCheck = new();
        if (ruleName is null)
        {
            foreach (var node in _nodes.Values)
            {
                // With no name given, only settled nodes are checked: every always block, plus any
                // named rule that has been checked by name before.
                if ((node.Role == ReactiveNodeRole.Always || node.Role == ReactiveNodeRole.Rule) && node.IsSettled)
                {
                    rulesToCheck.Add(node);
                }
            }
        }
        else if (_rulesByName.TryGetValue(ruleName, out var ruleId) && _nodes.TryGetValue(ruleId, out var rule))
        {
            rulesToCheck.Add(rule);
        }

        List<TapeEntryId> recomputed = new();
        var cycle = CycleDetectionResult.None;
        foreach (var rule in rulesToCheck)
        {
            // Assume false, set true for the recomputation, evaluate, restore.
            // We do not bother with explicit restore here because the value is overwritten on the
            // next Propagate / Check; the host's RuleActionDispatcher is what actually fires the
            // action statements on a truthy result.
            rule.IsSettled = true;
            var cycleForRule = DetectCycle(rule.Id);
            if (cycleForRule.HasCycle)
            {
                cycle = cycleForRule;
                CycleDetected?.Invoke(this, cycleForRule);
                continue;
            }

            // A custom evaluator replaces the default test completely. With no evaluator, only a
            // stored Bool true counts as truthy.
            var condTruthy = RuleConditionEvaluator?.Invoke(rule) ?? DefaultTruthy(rule);
            if (condTruthy)
            {
                RuleActionDispatcher?.Invoke(rule);
                // The outcome lists rules whose condition was truthy, not nodes that were
                // recomputed. This holds whether or not a dispatcher is installed.
                recomputed.Add(rule.Id);
            }
        }

        return new RecomputeOutcome(recomputed, cycle);
    }

    /// <inheritdoc />
    public ReactiveGraphSnapshot Snapshot()
    {
        var snap = new ReactiveGraphSnapshot { Nodes = _nodes.Keys.ToList() };
        // Each edge appears once, as a two-element array of producer then consumer.
        foreach (var (from, succs) in _outEdges)
        {
            foreach (var to in succs)
            {
                snap.Edges.Add(new[] { from, to });
            }
        }

        return snap;
    }

    private ReactiveNode GetOrCreate(TapeEntryId id, ReactiveNodeRole role)
    {
        // An id that already exists keeps its role and its edge sets unchanged.
        if (_nodes.TryGetValue(id, out var existing))
        {
            return existing;
        }

        var node = new ReactiveNode(id, null, role);
        _nodes[id] = node;
        _outEdges[id] = new HashSet<TapeEntryId>();
        _inEdges[id] = new HashSet<TapeEntryId>();
        return node;
    }

    private void SetDependencies(TapeEntryId id, IReadOnlyCollection<TapeEntryId> dependsOn)
    {
        // Drop the old edges for this id first so re-registration is idempotent.
        if (_inEdges.TryGetValue(id, out var oldPreds))
        {
            foreach (var pred in oldPreds)
            {
                _outEdges.GetValueOrDefault(pred)?.Remove(id);
            }

            oldPreds.Clear();
        }

        // A dependency that is not registered yet gets an entry node, so both edge maps have a set
        // for it and the adds below always succeed.
        foreach (var dep in dependsOn)
        {
            if (!_nodes.ContainsKey(dep))
            {
                // Implicit identity node for the dependency point; entry-only.
                GetOrCreate(dep, ReactiveNodeRole.Entry);
            }

            _inEdges[id].Add(dep);
            _outEdges[dep].Add(id);
        }
    }

    private CycleDetectionResult DetectAndAnnounce(TapeEntryId id)
    {
        var result = DetectCycle(id);
        if (result.HasCycle)
        {
            CycleDetected?.Invoke(this, result);
        }

        return result;
    }

    private void ResetColors()
    {
        foreach (var node in _nodes.Values)
        {
            node.Color = NodeColor.White;
        }
    }

    private CycleDetectionResult DfsThreeColor(TapeEntryId root)
    {
        var stack = new Stack<DfsFrame>();
        var onStack = new List<TapeEntryId>();

        // This is an iterative DFS with an explicit stack, so a deep dependency chain cannot
        // overflow the call stack. onStack mirrors the grey path from the root.
        _nodes[root].Color = NodeColor.Grey;
        stack.Push(new DfsFrame(root, OutNeighbors(root)));
        onStack.Add(root);

        while (stack.Count > 0)
        {
            var top = stack.Peek();
            if (top.Neighbors.MoveNext())
            {
                var next = top.Neighbors.Current;
                var nextNode = _nodes[next];
                if (nextNode.Color == NodeColor.Grey)
                {
                    // Reaching a grey node means a back-edge to the current path. The cycle runs
                    // from that node through top and back to it.
                    return CycleDetectionResult.Cycle(SliceCycle(onStack, next, top.Id));
                }

                if (nextNode.Color == NodeColor.White)
                {
                    nextNode.Color = NodeColor.Grey;
                    stack.Push(new DfsFrame(next, OutNeighbors(next)));
                    onStack.Add(next);
                }
            }
            else
            {
                _nodes[top.Id].Color = NodeColor.Black;
                stack.Pop();
                onStack.RemoveAt(onStack.Count - 1);
            }
        }

        return CycleDetectionResult.None;
    }

    private static List<TapeEntryId> SliceCycle(List<TapeEntryId> onStack, TapeEntryId cycleStart, TapeEntryId current)
    {
        // The slice starts at the grey target. For path R,A,B with an edge B→A, the result is
        // A,B,A.
        var startIdx = onStack.IndexOf(cycleStart);
        var cycle = new List<TapeEntryId>();
        for (var i = startIdx; i < onStack.Count; i++)
        {
            cycle.Add(onStack[i]);
        }

        if (cycle.Count == 0 || cycle[0] != cycleStart)
        {
            cycle.Insert(0, cycleStart);
        }

        if (cycle[cycle.Count - 1] != current)
        {
            cycle.Add(current);
        }

        cycle.Add(cycleStart);
        return cycle;
    }

    private IEnumerator<TapeEntryId> OutNeighbors(TapeEntryId id)
    {
        if (!_outEdges.TryGetValue(id, out var nbrs))
        {
            return Enumerable.Empty<TapeEntryId>().GetEnumerator();
        }

        // The neighbours are copied into a list, so the edge sets can change while the enumerator
        // is still in use.
        return nbrs.ToList().GetEnumerator();
    }

    private CycleDetectionResult DetectCycleWithin(HashSet<TapeEntryId> within)
    {
        foreach (var id in within)
        {
            // Only nodes inside the subset are reset to white. Nodes outside it are never visited,
            // because OutNeighborsWithin filters them out.
            _nodes[id].Color = NodeColor.White;
        }

        foreach (var id in within)
        {
            if (_nodes[id].Color == NodeColor.White)
            {
                var result = DfsThreeColorWithin(id, within);
                if (result.HasCycle)
                {
                    return result;
                }
            }
        }

        return CycleDetectionResult.None;
    }

    private CycleDetectionResult DfsThreeColorWithin(TapeEntryId root, HashSet<TapeEntryId> within)
    {
        var stack = new Stack<DfsFrame>();
        var onStack = new List<TapeEntryId>();

        _nodes[root].Color = NodeColor.Grey;
        stack.Push(new DfsFrame(root, OutNeighborsWithin(root, within)));
        onStack.Add(root);

        while (stack.Count > 0)
        {
            var top = stack.Peek();
            if (top.Neighbors.MoveNext())
            {
                var next = top.Neighbors.Current;
                var nextNode = _nodes[next];
                if (nextNode.Color == NodeColor.Grey)
                {
                    return CycleDetectionResult.Cycle(SliceCycle(onStack, next, top.Id));
                }

                if (nextNode.Color == NodeColor.White)
                {
                    nextNode.Color = NodeColor.Grey;
                    stack.Push(new DfsFrame(next, OutNeighborsWithin(next, within)));
                    onStack.Add(next);
                }
            }
            else
            {
                _nodes[top.Id].Color = NodeColor.Black;
                stack.Pop();
                onStack.RemoveAt(onStack.Count - 1);
            }
        }

        return CycleDetectionResult.None;
    }

    private IEnumerator<TapeEntryId> OutNeighborsWithin(TapeEntryId id, HashSet<TapeEntryId> within)
    {
        if (!_outEdges.TryGetValue(id, out var nbrs))
        {
            return Enumerable.Empty<TapeEntryId>().GetEnumerator();
        }

        return nbrs.Where(within.Contains).ToList().GetEnumerator();
    }

    private HashSet<TapeEntryId> ClosureDownstream(IEnumerable<TapeEntryId> seeds)
    {
        var closure = new HashSet<TapeEntryId>();
        var queue = new Queue<TapeEntryId>(seeds);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            // An id already in the closure is skipped, so a node reached by several paths, or
            // through a cycle, is expanded only once.
            if (!closure.Add(id))
            {
                continue;
            }

            if (_outEdges.TryGetValue(id, out var outs))
            {
                foreach (var o in outs)
                {
                    if (!closure.Contains(o))
                    {
                        queue.Enqueue(o);
                    }
                }
            }
        }

        return closure;
    }

    private List<TapeEntryId> TopologicalOrder(HashSet<TapeEntryId> affected, HashSet<TapeEntryId> poisoned)
    {
        // Kahn's algorithm restricted to the affected sub-graph, excluding poisoned nodes;
        // in-degrees count only predecessors that are themselves in the clean affected set.
        var clean = affected.Where(id => !poisoned.Contains(id)).ToHashSet();
        // In-degree counts only predecessors in the clean set. For p→x, where p is poisoned or not
        // dirty, x still starts at zero.
        var inDegree = new Dictionary<TapeEntryId, int>();
        foreach (var id in clean)
        {
            var deg = 0;
            if (_inEdges.TryGetValue(id, out var preds))
            {
                foreach (var p in preds)
                {
                    if (clean.Contains(p))
                    {
                        deg++;
                    }
                }
            }

            inDegree[id] = deg;
        }

        // Nodes with no clean predecessor start the queue. Without a cycle, every clean node
        // reaches in-degree zero exactly once.
        var queue = new Queue<TapeEntryId>(inDegree.Where(kv => kv.Value == 0).Select(kv => kv.Key));
        var order = new List<TapeEntryId>(clean.Count);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            order.Add(id);
            if (_outEdges.TryGetValue(id, out var outs))
            {
                foreach (var o in outs)
                {
                    if (!clean.Contains(o))
                    {
                        continue;
                    }

                    var remaining = --inDegree[o];
                    if (remaining == 0)
                    {
                        queue.Enqueue(o);
                    }
                }
            }
        }

        return order;
    }

    private IReadOnlyList<TapeEntryId> EvaluateInOrder(List<TapeEntryId> order)
    {
        var total = order.Count;
        for (var i = 0; i < order.Count; i++)
        {
            var id = order[i];
            var node = _nodes[id];
            // With no evaluator, every node is overwritten with null, which clears the values it
            // held before.
            var evaluated = NodeEvaluator?.Invoke(node);
            node.CurrentValue = evaluated;
            node.LastEvaluated = DateTime.UtcNow;
            // Index is 1-based and total is the length of the whole order. For 3 nodes the events
            // carry 1/3, 2/3 and 3/3.
            RecomputeProgress?.Invoke(this, new RecomputeProgressEventArgs(id, i + 1, total, evaluated));
        }

        return order;
    }

    private HashSet<TapeEntryId> CollectCycleAndDownstream(CycleDetectionResult cycle)
    {
        // Poison cycle nodes plus every node that depends on them.
        return ClosureDownstream(cycle.Path);
    }

    private static bool DefaultTruthy(ReactiveNode rule)
    {
        // Only a value of Bool kind that holds true counts. Null and every other kind count as
        // false.
        return rule.CurrentValue is { Kind: ValueKind.Bool } v && v.AsBool;
    }

    /// <summary>
    /// The frame holds a live enumerator, so each MoveNext on the frame at the top of the stack
    /// moves on to the next neighbour.
    /// </summary>
    private readonly struct DfsFrame
    {
        public DfsFrame(TapeEntryId id, IEnumerator<TapeEntryId> neighbors)
        {
            this.Id = id;
            this.Neighbors = neighbors;
        }

        public TapeEntryId Id { get; }

        public IEnumerator<TapeEntryId> Neighbors { get; }
    }
}
