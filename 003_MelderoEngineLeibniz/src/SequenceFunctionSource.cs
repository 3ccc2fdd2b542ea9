using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Units;

namespace Meldero.Engine.Leibniz;

/// <summary>
/// Exposes the host's registered <see cref="CatenaSequenceFile"/>s (through
/// <see cref="ISequenceRegistry"/>) as ordinary
/// <see cref="ILeibnizFunctionSource"/> entries — so an expression can call a sequence by name
/// exactly as it calls any built-in, with no new syntax (api spec §3.3, §3.4).
///
/// <para>
/// Positional arguments bind to the sequence's declared parameters one-for-one, an omitted
/// trailing argument falls back to its declared default, and a parameter still left unbound is
/// an <c>E3006-DOMAIN-ERROR</c>. Each invocation builds a fresh
/// <see cref="SequenceCallContext"/> (own parameter bindings, none of the caller's own
/// variables), runs it through a fresh <see cref="SequenceRunner"/>, and reads the
/// <see cref="RunStatus.Completed"/> + returned value as the call's own return value. A run that
/// completes without returning a value is an <c>E3006-DOMAIN-ERROR</c> — a sequence used in
/// expression position must actually return something.
/// </para>
///
/// <para>
/// Recursion (a sequence's own body calling itself, directly or indirectly) is bounded by
/// <see cref="DefaultMaxDepth"/> or the limit passed to the constructor, because each nested
/// call accumulates .NET stack frames.
/// </para>
/// </summary>
public sealed class SequenceFunctionSource : ILeibnizFunctionSource
{
    /// <summary>
    /// The recursion depth <see cref="SequenceFunctionSource"/> allows by default before reporting
    /// <c>E4002-DEPTH-LIMIT</c>.
    /// </summary>
    public const int DefaultMaxDepth = 64;

    /// <summary>
    /// The registry is read on every call, so sequences registered later are callable without
    /// rebuilding this source.
    /// </summary>
    private readonly ISequenceRegistry _registry;
    private readonly IUnitRegistry _units;
    private readonly IFunctionRegistry _introspection;
    private readonly Connectors.Registry.IConnectorRegistry? _connectors;
    private readonly Connectors.Registry.IConnectorContext? _connectorContext;
    private readonly int _maxDepth;

    // Tracks recursion depth per thread, not per instance — one source instance can be invoked
    // from more than one thread, and depth is a property of this thread's own stack, so a
    // per-instance counter would under-count one thread while over-counting another.
    [ThreadStatic]
    private static int _depth;

    public SequenceFunctionSource(
        ISequenceRegistry registry,
        IUnitRegistry? units = null,
        Connectors.Registry.IConnectorRegistry? connectors = null,
        Connectors.Registry.IConnectorContext? connectorContext = null,
        int maxDepth = DefaultMaxDepth)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        // A fresh unit registry is used when none is given; it is not shared with any other
        // source.
        _units = units ?? new UnitRegistry();
        _introspection = new SequenceIntrospectionRegistry(registry);
        _connectors = connectors;
        _connectorContext = connectorContext;
        // Zero or negative limits fall back to 64 rather than forbidding every call.
        _maxDepth = maxDepth > 0 ? maxDepth : DefaultMaxDepth;
    }

    // Introspection only: the descriptor comes straight from the sequence registry.
    public bool TryGet(string name, out FunctionDescriptor? descriptor)
    {
        return _registry.TryGetDescriptor(name, out descriptor);
    }

    public bool TryInvoke(string name, IReadOnlyList<Value> args, FunctionInvocationContext context, out EngineResult<Value> result)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(args);

        // Unknown names return false so the dispatcher falls through to built-in families.
        if (!_registry.TryGet(name, out var file) || file is null)
        {
            result = default;
            return false;
        }

        // With a limit of 64, the 65th nested call fails with depth 65 and limit 64, and is
        // reported as handled.
        if (_depth >= _maxDepth)
        {
            result = EngineResult<Value>.Fail(SequenceErrors.DepthLimit(_depth + 1, _maxDepth));
            return true;
        }

        // Decremented in finally so a thrown exception cannot leave the counter raised for later
        // calls on this thread.
        _depth++;
        try
        {
            result = Invoke(name, file, args, context);
        }
        finally
        {
            _depth--;
        }

        return true;
    }

    private EngineResult<Value> Invoke(string name, CatenaSequenceFile file, IReadOnlyList<Value> args, FunctionInvocationContext context)
    {
        // A sequence without a parameter list takes no arguments; any argument then fails the
        // binder's arity check.
        var parameters = file.Sequence!.Params ?? (IReadOnlyList<SequenceParameter>)Array.Empty<SequenceParameter>();
        // The callee's only custom source is this instance, so its body can call sequences but not
        // the caller's other host sources.
        var ctx = new SequenceCallContext(_introspection, _units, new[] { this }, _connectors, _connectorContext, InlineEngineDispatcher.Instance);
        // A fresh evaluator whose dispatcher sees this source, so a default or argument
        // expression inside the callee can itself call a sequence. Inline dispatch — this
        // runs synchronously on its caller's already-running thread.
        var evaluator = new ExpressionEvaluator(new FunctionDispatcher(ctx.CustomFunctions), context.Options, context.CancellationToken);

        // Defaults are evaluated with the callee's evaluator and context, after earlier parameters
        // are bound.
        var bound = SequenceArgumentBinder.Bind(name, parameters, args, ctx, evaluator);
        if (!bound.IsSuccess)
        {
            return bound;
        }

        // A fresh SequenceRunner per call, so a nested call never overlaps a run on a shared instance.
        var runner = new SequenceRunner();
        RunOutcome outcome;
        try
        {
            // Blocks on the run; a cancelled run maps to the cancellation error.
            outcome = runner.RunAsync(file, ctx, context.CancellationToken).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // Only cancellation exceptions are caught; other exceptions propagate to the
            // dispatcher's caller.
            return EngineResult<Value>.Fail(new EngineError(RunnerErrors.Cancelled, ErrorSeverity.Error, SequenceErrors.Source));
        }

        return MapOutcome(name, outcome);
    }

    private static EngineResult<Value> MapOutcome(string name, RunOutcome outcome)
    {
        switch (outcome.Status)
        {
            case RunStatus.Completed:
                // A completed run counts as a return only when it both returned and produced a
                // value; either alone is the E3006 error.
                if (outcome.Returned && outcome.Result is { } value)
                {
                    return EngineResult<Value>.Ok(value);
                }

                return EngineResult<Value>.Fail(SequenceErrors.NoReturn(name));

            case RunStatus.Faulted:
                // A faulted run without an error is reported as E4004.
                return EngineResult<Value>.Fail(outcome.Error ?? new EngineError(RunnerErrors.Internal, ErrorSeverity.Error, SequenceErrors.Source));

            default:
                // Any other outcome is reported with the run's own error, or as a cancellation.
                return EngineResult<Value>.Fail(outcome.Error ?? new EngineError(RunnerErrors.Cancelled, ErrorSeverity.Error, SequenceErrors.Source));
        }
    }

    // Exposes the sequence registry's descriptors as the IFunctionRegistry a callee's
    // SequenceCallContext needs, without a circular construction dependency.
    private sealed class SequenceIntrospectionRegistry : IFunctionRegistry
    {
        private readonly ISequenceRegistry _registry;

        public SequenceIntrospectionRegistry(ISequenceRegistry registry) => _registry = registry;

        public bool TryGet(string name, out FunctionDescriptor? desc) => _registry.TryGetDescriptor(name, out desc);

        /// <summary>
        /// Enumerates nothing; names resolve only through TryGet.
        /// </summary>
        public IEnumerable<FunctionDescriptor> Enumerate() => Array.Empty<FunctionDescriptor>();
    }
}
