/*
 * Keeps an ordered tape of entries (inputs, results, annotations, rules and errors) and mirrors
 * computable lines as nodes in a reactive dependency graph. Each line is parsed, and assignments
 * record which entry currently defines each name, so that later lines' dependency names resolve to
 * entry ids. Edits, removals, recomputes and checks mark nodes, let the graph propagate, and then
 * copy recomputed node values back onto the entries. The graph calls back into EvaluateNode and
 * EvaluateRuleCondition, which use the evaluator directly or fall back to a sequence runner. Every
 * change is journalled to an optional append-only writer, and events report computed, removed and
 * cleared entries.
 */
using Meldero.Build;
using Meldero.Engine.Connectors.Registry;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Tape.Persistence;
using Meldero.Engine.Tape.Reactive;
using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Tape.Session;

// The session that parses tape input, runs it through the evaluator, holds the results,
// and writes them to the journal as they are produced.
[ReactorObfuscation(Exclude = true)]
public sealed class TapeService : ITapeService, IDisposable
{
    private readonly ITapeInputParser _parser;
    private readonly IExpressionEvaluator _evaluator;
    private readonly IEvalContext _evalContext;
    private readonly ReactiveGraph _graph;
    /// <summary>
    /// When null, Commit, JournalEdit and JournalRemoval write nothing.
    /// </summary>
    private readonly NDJsonAppendWriter? _writer;
    private readonly IConnectorContext? _connectorContext;
    /// <summary>
    /// The exact delegate subscribed in the constructor, kept so that Dispose can unsubscribe it.
    /// </summary>
    private readonly EventHandler<RecoveryRequestedEventArgs>? _recoveryForwarder;

    /// <summary>
    /// Tape order; RemoveEntry renumbers so that each LineNumber equals its index plus one.
    /// </summary>
    private readonly List<TapeEntry> _entries = new();
    private readonly Dictionary<TapeEntryId, TapeEntry> _byId = new();
    /// <summary>
    /// Maps an assigned name to the entry that defines it now. A later assignment to the same name
    /// overwrites it, so the most recent definer wins.
    /// </summary>
    private readonly Dictionary<string, TapeEntryId> _definitions = new();
    /// <summary>
    /// Reverse of _definitions per entry. It is kept even after another line takes the name over,
    /// so removal checks that this entry is still the definer before dropping the name.
    /// </summary>
    private readonly Dictionary<TapeEntryId, string> _targetsById = new();
    private int _nextLine = 1;

    public TapeService(
        ITapeInputParser parser,
        IExpressionEvaluator evaluator,
        IEvalContext evalContext,
        NDJsonAppendWriter? writer = null,
        IConnectorContext? connectorContext = null,
        EventHandler<RecoveryRequestedEventArgs>? recoveryHandler = null)
    {
        _parser = parser ?? throw new ArgumentNullException(nameof(parser));
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        _evalContext = evalContext ?? throw new ArgumentNullException(nameof(evalContext));
        _writer = writer;
        _connectorContext = connectorContext;
        // The callbacks are set here so that every graph evaluation routes through this service's
        // evaluator and run context.
        _graph = new ReactiveGraph
        {
            NodeEvaluator = EvaluateNode,
            RuleConditionEvaluator = EvaluateRuleCondition
        };
        // Graph notifications are re-raised with this service as the sender.
        _graph.RecomputeProgress += (_, e) => RecomputeProgress?.Invoke(this, e);
        _graph.CycleDetected += (_, e) => CycleDetected?.Invoke(this, e);

        // The forwarder is subscribed only when both a connector context and a handler are given.
        if (_connectorContext != null && recoveryHandler != null)
        {
            _recoveryForwarder = recoveryHandler;
            _connectorContext.RecoveryRequested += _recoveryForwarder;
        }
    }

    public IReadOnlyList<TapeEntry> Entries => _entries;

    public IReactiveGraph Graph => _graph;

    public event EventHandler<TapeEntry>? TapeEntryComputed;

    public event EventHandler<TapeEntry>? TapeEntryRemoved;

    public event EventHandler? TapeCleared;

    public event EventHandler<RecomputeProgressEventArgs>? RecomputeProgress;

    public event EventHandler<CycleDetectionResult>? CycleDetected;

    public TapeEntry AppendInput(string sourceText)
    {
        ArgumentNullException.ThrowIfNull(sourceText);

        // Dispatch order: a parse failure becomes an error entry, a check command runs Check and
        // is recorded as plain text, a rule becomes a rule entry, and anything else is a
        // computable input line.
        var parsed = _parser.Parse(sourceText);
        if (!parsed.Success)
            return AppendErrorEntry(sourceText, parsed.ErrorMessage ?? "Parse error.");

        if (parsed.CheckRuleName != null || parsed.IsBareCheck)
        {
            // A bare check passes a null rule name. The check's outcome is not stored on the
            // entry, which gets no Ir and no graph node.
            Check(parsed.CheckRuleName);
            return AppendAnnotationInternal(sourceText, EntryKind.Annotation, null);
        }

        if (parsed.Rule != null)
            return AppendRuleEntry(sourceText, parsed.Rule);

        var id = TapeEntryId.New();
        var entry = new TapeEntry(id, _nextLine++, EntryKind.Input)
        {
            SourceText = sourceText,
            Ir = parsed.Expression,
            CreatedAt = DateTimeOffset.UtcNow,
            Provenance = new RecordProvenance { Source = "user" }
        };

        // The dependency names are resolved before this line's own target is registered. For
        // example, after "x = 2", the line "x = x + 1" links x to the first entry, and only
        // afterwards does x point at the second.
        var deps = ResolveDependencies(parsed.Dependencies);
        // The node exists before evaluation. Evaluate then either stores the Value and provenance,
        // or turns the entry into an Error carrying the error code.
        _graph.AddNode(id, parsed.Expression, deps);
        Evaluate(entry);
        Register(entry);

        if (parsed.AssignmentTarget != null)
        {
            _definitions[parsed.AssignmentTarget] = id;
            _targetsById[id] = parsed.AssignmentTarget;
            // Bind pushes the value into the run context only when evaluation produced a value.
            Bind(id, entry.Value);
        }

        // The record is journalled after the definitions are updated, and the event is raised
        // last.
        Commit(entry);
        TapeEntryComputed?.Invoke(this, entry);
        return entry;
    }

    public TapeEntry AppendResult(
        Value value,
        string? displayString = null,
        string? annotation = null)
    {
        var id = TapeEntryId.New();
        var entry = new TapeEntry(id, _nextLine++, EntryKind.Result)
        {
            Value = value,
            DisplayString = displayString,
            SourceText = annotation,
            CreatedAt = DateTimeOffset.UtcNow,
            Provenance = ProvenanceFor(value)
        };
        // A node with no expression and no dependencies. EvaluateNode returns the stored Value for
        // it, and because Ir stays null, SyncValuesFromGraph never overwrites that value.
        _graph.AddNode(id, null, Array.Empty<TapeEntryId>());
        Register(entry);
        Commit(entry);
        TapeEntryComputed?.Invoke(this, entry);
        return entry;
    }

    public TapeEntry AppendAnnotation(string text, IReadOnlyList<string>? tags = null)
        => AppendAnnotationInternal(text, EntryKind.Annotation, tags);

    // A user note attaches to any entry, not only fresh annotations. Journalled as a patch.
    public bool AnnotateEntry(TapeEntryId id, string text, IReadOnlyList<string>? tags = null)
    {
        // An unknown id returns false and journals nothing.
        if (!_byId.TryGetValue(id, out var entry)) return false;

        // The note replaces any earlier one; the tags are copied into a new list, and null tags
        // give an empty list.
        var note = new UserNote
        {
            Text = text,
            Tags = tags == null ? new List<string>() : tags.ToList()
        };
        entry.UserNote = note;

        JournalEdit(entry, patch =>
        {
            patch.Add("/userNote", BuildUserNoteToken(note));
        });

        return true;
    }

    public bool EditEntry(TapeEntryId id, string newSourceText)
    {
        if (!_byId.TryGetValue(id, out var entry)) return false;

        var parsed = _parser.Parse(newSourceText);
        // The new source text is stored even when it does not parse.
        entry.SourceText = newSourceText;
        if (!parsed.Success)
        {
            // On a parse failure, the graph node, the definitions and the dependents are left as
            // they were; only the source and the kind are journalled.
            entry.Kind = EntryKind.Error;
            entry.Value = null;
            entry.DisplayString = parsed.ErrorMessage;
            JournalEdit(entry, patch =>
            {
                patch.Replace("/sourceText", newSourceText);
                patch.Replace("/kind", "error");
            });
            return true;
        }

        // The kind becomes Input whatever it was before, so an earlier error entry recovers once
        // its text parses.
        entry.Kind = EntryKind.Input;
        entry.Ir = parsed.Expression;

        // The old name is dropped only when the new text no longer assigns it and this entry is
        // still its current definer; a name that another line has taken over stays put.
        if (_targetsById.TryGetValue(id, out var oldTarget)
            && oldTarget != parsed.AssignmentTarget
            && _definitions.TryGetValue(oldTarget, out var oldDefId)
            && oldDefId == id)
        {
            _definitions.Remove(oldTarget);
        }

        var deps = ResolveDependencies(parsed.Dependencies);
        // AddNode is called with the existing id and the new expression and dependencies.
        _graph.AddNode(id, parsed.Expression, deps);
        if (parsed.AssignmentTarget != null)
        {
            _definitions[parsed.AssignmentTarget] = id;
            _targetsById[id] = parsed.AssignmentTarget;
        }
        else
        {
            _targetsById.Remove(id);
        }

        // The entry is evaluated directly, then marked and propagated so that its dependents
        // recompute; their values are copied back from the graph.
        Evaluate(entry);
        _graph.Mark(id, true);
        var outcome = _graph.Propagate();
        SyncValuesFromGraph(outcome);

        // Only the source text is patched here; recomputed values are not journalled by an edit.
        JournalEdit(entry, patch =>
        {
            patch.Replace("/sourceText", newSourceText);
        });

        TapeEntryComputed?.Invoke(this, entry);
        return true;
    }

    public TapeRemovalResult RemoveEntry(TapeEntryId id)
    {
        if (!_byId.TryGetValue(id, out var entry))
            return TapeRemovalResult.NotRemoved;

        // Holds this entry's name only when it was still the current definer; that name becomes
        // unbound for the dependents.
        var undefined = new List<string>();
        if (_targetsById.TryGetValue(id, out var target)
            && _definitions.TryGetValue(target, out var defId)
            && defId == id)
        {
            _definitions.Remove(target);
            undefined.Add(target);
        }

        // The dependents are read before RemoveNode, while the graph still links them to this
        // node.
        var dependentIds = new HashSet<TapeEntryId>(_graph.DirectDependents(id));

        var rewritten = new List<TapeEntryId>();
        var unboundNames = new HashSet<string>(undefined, StringComparer.Ordinal);
        var dependentEntries = new List<TapeEntry>();
        // The dependents are gathered in tape order, which is the order in which they are
        // rewritten.
        foreach (var candidate in _entries)
        {
            if (dependentIds.Contains(candidate.Id))
                dependentEntries.Add(candidate);
        }

        _graph.RemoveNode(id);
        _entries.Remove(entry);
        _byId.Remove(id);
        _targetsById.Remove(id);
        for (var i = 0; i < _entries.Count; i++)
            _entries[i].LineNumber = i + 1;
        _nextLine = _entries.Count + 1;

        // Each dependent is re-parsed without the unbound names and then marked, so that
        // propagation recomputes it.
        foreach (var dependent in dependentEntries)
        {
            RewriteDependentAfterRemoval(dependent, unboundNames, rewritten);
            _graph.Mark(dependent.Id, true);
        }

        // With no dependents, nothing propagates and the outcome is clean and empty.
        var outcome = dependentEntries.Count == 0
            ? RecomputeOutcome.Clean(Array.Empty<TapeEntryId>())
            : _graph.Propagate();

        SyncValuesFromGraph(outcome);
        JournalRemoval(id, rewritten, outcome);
        TapeEntryRemoved?.Invoke(this, entry);

        return new TapeRemovalResult(true, rewritten, undefined, outcome);
    }

    public void Clear()
    {
        // An empty tape returns at once, without raising TapeCleared.
        if (_entries.Count == 0) return;
        // Nothing is journalled, and variables that Bind set in the run context are left there.
        _graph.Clear();
        _entries.Clear();
        _byId.Clear();
        _definitions.Clear();
        _targetsById.Clear();
        _nextLine = 1;
        TapeCleared?.Invoke(this, EventArgs.Empty);
    }

    public RecomputeOutcome Recompute(TapeEntryId id)
    {
        // An id with no graph node (an annotation, error or check line) returns a clean, empty
        // outcome.
        if (!_graph.Contains(id))
            return RecomputeOutcome.Clean(Array.Empty<TapeEntryId>());
        _graph.Mark(id, true);
        var outcome = _graph.Propagate();
        SyncValuesFromGraph(outcome);
        return outcome;
    }

    public RecomputeOutcome Check(string? ruleName = null)
    {
        var outcome = _graph.Check(ruleName);
        SyncValuesFromGraph(outcome);
        return outcome;
    }

    public void Dispose()
    {
        // Only the recovery subscription is released; the graph and the writer are not touched.
        if (_connectorContext != null && _recoveryForwarder != null)
            _connectorContext.RecoveryRequested -= _recoveryForwarder;
    }

    private Value? EvaluateNode(ReactiveNode node)
    {
        // A node without an expression reports the entry's stored value, or null when the entry is
        // gone.
        if (node.Expression is null)
            return _byId.TryGetValue(node.Id, out var entry) ? entry.Value : null;
        var result = EvaluateExpression(node.Expression);
        // A failed evaluation yields null, and Bind ignores null, so the run context keeps the
        // name's previous value.
        Value? value = result.IsSuccess ? result.Value : null;
        Bind(node.Id, value);
        return value;
    }

    // A name the tape assigns is set in the run context, so later lines resolve it.
    private void Bind(TapeEntryId id, Value? value)
    {
        // All three conditions must hold: a value exists, the entry assigns a name, and the
        // context is a run context.
        if (value is { } v && _targetsById.TryGetValue(id, out var name) && _evalContext is IRunContext run)
            run.SetVariable(name, v);
    }

    private bool EvaluateRuleCondition(ReactiveNode rule)
    {
        // The condition holds only when evaluation succeeds with a Bool true; a failure, a
        // non-Bool value or a missing expression gives false. CurrentValue keeps the value, or
        // null on failure.
        if (rule.Expression is null) return false;
        var result = EvaluateExpression(rule.Expression);
        rule.CurrentValue = result.IsSuccess ? result.Value : null;
        return result.IsSuccess
               && result.Value is { Kind: ValueKind.Bool } truth
               && truth.AsBool;
    }

    // A line with a connector call (convert, exchange_rate) or a callable function (integrate, diff,
    // solve_root) is run through the sequence runner, which answers the call over the run context.
    private EngineResult<Value> EvaluateExpression(Leibniz.Ir.IrExpression expr)
    {
        try
        {
            // The evaluator's result is returned unless the context is a run context and its error
            // names a function that the evaluator's function table marks as callable; any other
            // evaluator type never falls through.
            var result = _evaluator.Evaluate(expr, _evalContext);
            // The evaluator fails a callable function with an error that names it.
            if (_evalContext is not IRunContext || result.Error?.Slots.GetValueOrDefault("function") is not string name
                || (_evaluator as ExpressionEvaluator)?.Functions.IsCallable(name) != true)
                return result;
        }
        catch (ConnectorRequiredException) when (_evalContext is IRunContext)
        {
        }

        // The expression is wrapped as a one-statement sequence so that the runner can answer the
        // call over the run context.
        var doc = new Leibniz.Ir.CatenaSequenceFile { Sequence = new Leibniz.Ir.SequenceDefinition { Body = [new Leibniz.Ir.ExpressionStatement { Expression = expr }] } };
        // The caller blocks until the async runner finishes. Task.Run keeps the runner's
        // continuations off the calling thread's synchronization context.
        var outcome = Task.Run(() => new SequenceRunner().RunAsync(doc, (IRunContext)_evalContext, CancellationToken.None)).GetAwaiter().GetResult();
        // A missing error is taken to mean that the runner produced a result.
        return outcome.Error is null ? EngineResult<Value>.Ok(outcome.Result!.Value) : EngineResult<Value>.Fail(outcome.Error);
    }

    private void Evaluate(TapeEntry entry)
    {
        // An entry without Ir is left unchanged.
        if (entry.Ir is null) return;
        var result = EvaluateExpression(entry.Ir);
        if (result.IsSuccess)
        {
            entry.Value = result.Value;
            entry.Provenance = ProvenanceFor(result.Value);
        }
        else
        {
            entry.Kind = EntryKind.Error;
            // On failure, DisplayString holds the error code rather than the message.
            entry.DisplayString = result.Error?.Code;
        }
    }

    private TapeEntry AppendRuleEntry(string sourceText, TapeRuleParse rule)
    {
        var id = TapeEntryId.New();
        // A rule line is recorded as an Annotation whose Ir is the condition. It is not evaluated
        // here; the graph decides when its condition runs.
        var entry = new TapeEntry(id, _nextLine++, EntryKind.Annotation)
        {
            SourceText = sourceText,
            Ir = rule.Condition,
            CreatedAt = DateTimeOffset.UtcNow,
            Provenance = new RecordProvenance { Source = "rule" }
        };
        var deps = ResolveDependencies(rule.ConditionDependencies);
        // Dependencies come from the condition only; the action and the rule name are handed to
        // the graph.
        _graph.AddRule(id, rule.Condition, rule.Action, deps, rule.RuleName);
        Register(entry);
        Commit(entry);
        TapeEntryComputed?.Invoke(this, entry);
        return entry;
    }

    private TapeEntry AppendAnnotationInternal(string text, EntryKind kind, IReadOnlyList<string>? tags)
    {
        var id = TapeEntryId.New();
        var entry = new TapeEntry(id, _nextLine++, kind)
        {
            SourceText = text,
            CreatedAt = DateTimeOffset.UtcNow,
            Provenance = new RecordProvenance { Source = "user" },
            UserNote = tags == null
                ? null
                : new UserNote { Text = text, Tags = tags.ToList() }
        };
        // Annotations and errors are registered and journalled but get no graph node.
        Register(entry);
        Commit(entry);
        TapeEntryComputed?.Invoke(this, entry);
        return entry;
    }

    private TapeEntry AppendErrorEntry(string sourceText, string message)
    {
        var id = TapeEntryId.New();
        var entry = new TapeEntry(id, _nextLine++, EntryKind.Error)
        {
            SourceText = sourceText,
            DisplayString = message,
            CreatedAt = DateTimeOffset.UtcNow,
            Provenance = new RecordProvenance { Source = "user" }
        };
        Register(entry);
        Commit(entry);
        TapeEntryComputed?.Invoke(this, entry);
        return entry;
    }

    /// <summary>
    /// Names that nothing defines are dropped, so no graph edge is made for them. The order follows
    /// the input and duplicates are kept; for example, names a, b, a give ids A, B, A.
    /// </summary>
    private IReadOnlyCollection<TapeEntryId> ResolveDependencies(IReadOnlyList<string> names)
    {
        var resolved = new List<TapeEntryId>();
        foreach (var name in names)
        {
            if (_definitions.TryGetValue(name, out var dep))
                resolved.Add(dep);
        }

        return resolved;
    }

    private void Register(TapeEntry entry)
    {
        _entries.Add(entry);
        _byId[entry.Id] = entry;
    }

    private void Commit(TapeEntry entry)
    {
        // The entry's full record is written, not a patch.
        _writer?.Append(entry.ToRecord());
    }

    private void SyncValuesFromGraph(RecomputeOutcome outcome)
    {
        foreach (var id in outcome.RecomputedInOrder)
        {
            // An id is skipped if it has left the tape, if the entry has no Ir, or if the graph
            // holds no value for it; the entry then keeps its old value and kind.
            if (!_byId.TryGetValue(id, out var entry)) continue;
            if (entry.Ir is null) continue;
            if (!_graph.TryGetNodeValue(id, out var value)) continue;
            entry.Value = value;
        }
    }

    private void RewriteDependentAfterRemoval(
        TapeEntry dependent,
        IReadOnlySet<string> unboundNames,
        List<TapeEntryId> rewritten)
    {
        // Only input lines with source text are rewritten; other dependents are still marked by
        // the caller.
        if (dependent.Kind != EntryKind.Input || dependent.SourceText is null)
            return;

        var (newSource, rewriteSucceeded) = TapeSourceRewriter.RemoveTerms(dependent.SourceText, unboundNames);
        var parsed = _parser.Parse(newSource);
        // Removing the terms is tried first. If that succeeds but no expression parses, replacing
        // the names with zero is tried on the original text.
        if (rewriteSucceeded && (!parsed.Success || parsed.Expression is null))
        {
            (newSource, rewriteSucceeded) = TapeSourceRewriter.SubstituteZero(dependent.SourceText, unboundNames);
            parsed = _parser.Parse(newSource);
        }

        // When neither text parses into an expression, the dependent keeps its old source, Ir and
        // node.
        if (!parsed.Success || parsed.Expression is null) return;

        // When the rewrite did not succeed but the text still parsed, the Ir and node are
        // refreshed, but the source is kept and the entry is not reported as rewritten.
        if (rewriteSucceeded)
        {
            dependent.SourceText = newSource;
            rewritten.Add(dependent.Id);
        }
        dependent.Ir = parsed.Expression;
        // The dependencies resolve after the removed name left _definitions, so no edge to it
        // remains.
        _graph.AddNode(dependent.Id, parsed.Expression, ResolveDependencies(parsed.Dependencies));
        if (parsed.AssignmentTarget != null)
        {
            _definitions[parsed.AssignmentTarget] = dependent.Id;
            _targetsById[dependent.Id] = parsed.AssignmentTarget;
        }
    }

    private void JournalRemoval(TapeEntryId removedId, IReadOnlyList<TapeEntryId> rewritten, RecomputeOutcome outcome)
    {
        if (_writer is null) return;

        // The delete record gets a fresh id of its own; TargetId names the removed entry.
        _writer.Append(new TapeDeleteRecord
        {
            Id = TapeEntryId.New(),
            TargetId = removedId,
            DeletedAt = DateTimeOffset.UtcNow
        });

        var rewrittenSet = new HashSet<TapeEntryId>(rewritten);
        var journalled = new HashSet<TapeEntryId>();
        // Rewritten entries come first and then the recomputed ones, each patched at most once.
        foreach (var entryId in rewritten.Concat(outcome.RecomputedInOrder))
        {
            if (!journalled.Add(entryId)) continue;
            if (!_byId.TryGetValue(entryId, out var entry)) continue;
            JournalEdit(entry, patch =>
            {
                if (rewrittenSet.Contains(entryId))
                {
                    // Only rewritten entries carry their new source and Ir; every patched entry
                    // carries its current value.
                    patch.Add("/sourceText", entry.SourceText ?? string.Empty);
                    if (entry.Ir != null)
                        patch.Add("/ir", JToken.FromObject(entry.Ir, CastJson.SharedSerializer));
                }
                patch.Add("/value", BuildValueToken(entry.Value));
            });
        }
    }

    private static JToken BuildValueToken(Value? value)
    {
        using var writer = new JTokenWriter();
        new NullableValueJsonConverter().WriteJson(writer, value, CastJson.SharedSerializer);
        // A null value, or a converter that writes nothing, becomes JSON null.
        return writer.Token ?? JValue.CreateNull();
    }

    private void JournalEdit(TapeEntry entry, Action<JsonPatchDocument> buildPatch)
    {
        if (_writer is null) return;
        // The patch is built only when a writer exists; the edit gets its own fresh id.
        var patch = new JsonPatchDocument();
        buildPatch(patch);
        var edit = new TapeEditRecord
        {
            Id = TapeEntryId.New(),
            TargetId = entry.Id,
            Patch = patch,
            EditedAt = DateTimeOffset.UtcNow
        };
        _writer.Append(edit);
    }

    /// <summary>
    /// Records the entry's source as a connector when the value came from one or is a stale
    /// cached snapshot standing in for a live answer; otherwise as user.
    /// </summary>
    private static RecordProvenance ProvenanceFor(Value? value)
    {
        if (value is null)
            return new RecordProvenance { Source = "user" };
        var p = value.Value.Provenance;
        if (p.Source.StartsWith("connectors.", StringComparison.OrdinalIgnoreCase) || p.StaleCache)
        {
            // The prefix check ignores case, and the slice drops as many characters as the prefix
            // has. For example, "connectors.fx" gives "connector:fx" with a null StaleCache, while
            // a stale "cache" source gives "connector:cache" with StaleCache true.
            var name = p.Source.StartsWith("connectors.", StringComparison.OrdinalIgnoreCase)
                ? p.Source["connectors.".Length..]
                : p.Source;
            return new RecordProvenance
            {
                Source = "connector:" + name,
                StaleCache = p.StaleCache ? true : (bool?)null
            };
        }

        return new RecordProvenance { Source = "user" };
    }

    private static JToken BuildUserNoteToken(UserNote note)
        => JObject.FromObject(note, CastJson.SharedSerializer);
}
