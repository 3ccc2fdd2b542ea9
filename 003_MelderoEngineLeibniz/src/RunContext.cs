using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Units;

namespace Meldero.Engine.Leibniz;

/// <summary>
/// The single execution environment a sequence run and the sub-session the expression evaluator
/// spawns per argument both use. Carries its own mutable variable scope, so named assignment
/// used inside an argument expression lives in that sub-session and never leaks outward; every
/// registry and service is shared by reference, so a definition registered after construction
/// is immediately visible to every later sub-session.
/// </summary>
/// <remarks>
/// This is the sole concrete implementation of
/// <see cref="IRunContext"/> and <see cref="IEvalContext"/>. Construct the variable scope and
/// the tape through the mutators on this class so they stay reachable from the evaluator and
/// the runner at once while remaining hidden from the shared interface.
/// </remarks>
public sealed class RunContext : IRunContext, IEvalContext
{
    /// <summary>
    /// Ordinal, so "x" and "X" are different variables.
    /// </summary>
    private readonly Dictionary<string, Value> _variables = new(StringComparer.Ordinal);
    private readonly List<TapeEntry> _tape = new();
    /// <summary>
    /// When set, tape entries go to the sink instead of the internal list, so Tape stays empty.
    /// </summary>
    private readonly Action<TapeEntry>? _tapeSink;

    public RunContext(
        IFunctionRegistry functions,
        IUnitRegistry units,
        Connectors.Registry.IConnectorRegistry? connectors = null,
        Connectors.Registry.IConnectorContext? connectorContext = null,
        IEngineDispatcher? dispatcher = null,
        IDebugStepController? debugger = null,
        Action<TapeEntry>? tapeSink = null,
        IReadOnlyList<ILeibnizFunctionSource>? customFunctions = null)
    {
        Functions = functions ?? throw new ArgumentNullException(nameof(functions));
        Units = units ?? throw new ArgumentNullException(nameof(units));
        Connectors = connectors;
        ConnectorContext = connectorContext;
        // May be null even though the property is declared non-nullable; callers must not assume a
        // dispatcher was wired.
        Dispatcher = dispatcher;
        Debugger = debugger;
        _tapeSink = tapeSink;
        // Null becomes an empty list, so consumers can enumerate without a null-check.
        CustomFunctions = customFunctions ?? Array.Empty<ILeibnizFunctionSource>();
    }

    /// <inheritdoc />
    public IFunctionRegistry Functions { get; }

    /// <inheritdoc />
    public IUnitRegistry Units { get; }

    /// <summary>
    /// The host-supplied connector registry, or <c>null</c> when the host did not wire one.
    /// </summary>
    public Connectors.Registry.IConnectorRegistry? Connectors { get; }

    /// <summary>
    /// The host-supplied bundle of services connectors receive on every invocation, or
    /// <c>null</c> when the host did not wire one.
    /// </summary>
    public Connectors.Registry.IConnectorContext? ConnectorContext { get; }

    /// <summary>
    /// The host's <see cref="IEngineDispatcher"/> handle, threaded through every
    /// <see cref="RunContext"/> so engine-side long-running work can route
    /// through it without the host capturing one per call site.
    /// </summary>
    public IEngineDispatcher Dispatcher { get; }

    /// <summary>
    /// The host's <see cref="IDebugStepController"/> handle. <c>null</c> means the host did
    /// not wire a debugger.
    /// </summary>
    public IDebugStepController? Debugger { get; }

    /// <summary>
    /// The host-supplied custom function sources; empty when the host did not supply any.
    /// </summary>
    public IReadOnlyList<ILeibnizFunctionSource> CustomFunctions { get; }

    /// <inheritdoc />
    public Value? ResolveVariable(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // A missing name yields null rather than throwing, letting the evaluator report
        // use-before-assignment itself.
        return _variables.TryGetValue(name, out var value) ? value : null;
    }

    /// <inheritdoc />
    public void SetVariable(string name, Value value)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Assignment overwrites any earlier value; there is no declare step.
        _variables[name] = value;
    }

    /// <inheritdoc />
    public void EmitTape(Value value, string? annotation = null)
    {
        var entry = new TapeEntry(value, annotation);
        if (_tapeSink is not null)
        {
            // With a sink, the entry is not also recorded locally.
            _tapeSink(entry);
            return;
        }

        _tape.Add(entry);
    }

    /// <summary>The steps a run recorded, in order.</summary>
    public IReadOnlyList<TapeEntry> Tape => _tape;
}
