using Meldero.Engine.Leibniz.Units;

namespace Meldero.Engine.Leibniz;

/// <summary>
/// The <see cref="IRunContext"/> implementation a
/// <see cref="SequenceFunctionSource"/> hands
/// <see cref="SequenceRunner"/> and a fresh <see cref="ExpressionEvaluator"/> when a
/// sequence is called as a function — carries exactly the ambient state the callee's body
/// is allowed to see (its own parameter bindings, the registries, connector wiring)
/// and nothing else, in particular no <see cref="IDebugStepController"/> (a callee's body
/// always runs to its own end without pausing for the host's debugger).
///
/// Mirrors <see cref="RunContext"/> deliberately rather than reusing it: <see cref="RunContext"/>
/// records a tape the host observes, and a function call's own tape entries are meaningless
/// at that scope — only the top-level run that triggered the call has a tape the host asked for.
/// </summary>
internal sealed class SequenceCallContext : IRunContext, IEvalContext
{
    /// <summary>
    /// Starts empty: a callee never sees the caller's variables, only its bound parameters and
    /// later assignments.
    /// </summary>
    private readonly Dictionary<string, Value> _variables = new(StringComparer.Ordinal);

    public SequenceCallContext(
        IFunctionRegistry functions,
        IUnitRegistry units,
        IReadOnlyList<ILeibnizFunctionSource> customFunctions,
        Connectors.Registry.IConnectorRegistry? connectors,
        Connectors.Registry.IConnectorContext? connectorContext,
        IEngineDispatcher dispatcher)
    {
        Functions = functions ?? throw new ArgumentNullException(nameof(functions));
        Units = units ?? throw new ArgumentNullException(nameof(units));
        // Null becomes empty so the callee's dispatcher can be built from this list directly.
        CustomFunctions = customFunctions ?? Array.Empty<ILeibnizFunctionSource>();

        Connectors = connectors;
        ConnectorContext = connectorContext;
        // Not null-checked, unlike the registries; SequenceFunctionSource always passes the inline
        // dispatcher.
        Dispatcher = dispatcher;
    }

    public IFunctionRegistry Functions { get; }

    public IUnitRegistry Units { get; }

    public IReadOnlyList<ILeibnizFunctionSource> CustomFunctions { get; }

    public Connectors.Registry.IConnectorRegistry? Connectors { get; }

    public Connectors.Registry.IConnectorContext? ConnectorContext { get; }

    public IEngineDispatcher Dispatcher { get; }

    /// <summary>
    /// Always null, so a debugger never pauses inside a called sequence.
    /// </summary>
    public IDebugStepController? Debugger => null;

    public void SetVariable(string name, Value value)
    {
        ArgumentNullException.ThrowIfNull(name);
        _variables[name] = value;
    }

    public Value? ResolveVariable(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return _variables.TryGetValue(name, out var value) ? value : null;
    }

    // A sequence used as a function does not leak its own tape rows back to the host's
    // tape (see the type's own doc comment).
    public void EmitTape(Value value, string? annotation = null)
    {
        // Discards both arguments; nothing reaches any tape.
        _ = (value, annotation);
    }
}
