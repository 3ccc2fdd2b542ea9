using Meldero.Engine.Leibniz.BaseN;
using Meldero.Engine.Leibniz.DateBagText;
using Meldero.Engine.Leibniz.Matrices;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Statistics;
using Meldero.Engine.Leibniz.NumericalMethods;
using Meldero.Engine.Leibniz.Financial;

namespace Meldero.Engine.Leibniz;

/// <summary>
/// The engine's single entry point for invoking a domain function by name, across the
/// built-in function families and any host-supplied sources. Kept separate from the domain
/// registries so those stay focused on introspection (<see cref="IFunctionRegistry"/>)
/// while a call-site only ever needs one thing: "resolve and run <c>name(args…)</c>".
/// </summary>
public sealed class FunctionDispatcher
{
    /// <summary>
    /// Each built-in registry is owned by this dispatcher, so two dispatchers never share registry
    /// state.
    /// </summary>
    private readonly NumericFunctionRegistry _numeric = new();
    private readonly StatisticsFunctionRegistry _statistics = new();
    private readonly MatrixFunctionRegistry _matrices = new();
    private readonly BaseNFunctionRegistry _baseN = new();
    private readonly DateBagTextFunctionRegistry _dateBagText = new();
    private readonly FinancialFunctionRegistry _financial = new();
    private readonly NumericalMethodsFunctionRegistry _numericalMethods = new();
    /// <summary>
    /// Never null after construction; an empty list means no host sources and skips the context
    /// allocation in TryInvoke.
    /// </summary>
    private readonly IReadOnlyList<ILeibnizFunctionSource> _customSources;

    /// <summary>Exposes the built-in numeric-methods registry.</summary>
    public NumericalMethodsFunctionRegistry NumericalMethods => _numericalMethods;

    /// <summary>Exposes the built-in financial registry.</summary>
    public FinancialFunctionRegistry Financial => _financial;

    /// <summary>
    /// Initialises a <see cref="FunctionDispatcher"/> with no custom function sources.
    /// </summary>
    public FunctionDispatcher() : this(Array.Empty<ILeibnizFunctionSource>())
    {
    }

    /// <summary>
    /// Initialises a <see cref="FunctionDispatcher"/> with an explicit set of
    /// host-supplied custom function sources. The custom sources are consulted
    /// first in <see cref="TryInvoke"/> so a host can extend or override the
    /// built-in library without modifying this class.
    /// </summary>
    public FunctionDispatcher(IReadOnlyList<ILeibnizFunctionSource> customSources)
    {
        // A null list is treated as empty, so every later loop over custom sources can run without
        // a null-check.
        _customSources = customSources ?? Array.Empty<ILeibnizFunctionSource>();
    }

    /// <summary>
    /// Whether <paramref name="name"/> is a perf-heavy built-in call that the engine
    /// should run as a single dispatched job rather than a per-element expression tree.
    /// When <c>true</c>, the call routes through
    /// <see cref="TryInvoke(string, IReadOnlyList{Value}, Numeric.NumericEvalOptions, CancellationToken, out EngineResult{Value})"/>,
    /// where the numerical-methods registry honors its <c>TryInvokeAsync</c> path so
    /// cancellation is observed.
    /// Custom sources are excluded — a host that overrides an engine name keeps its
    /// override semantics.
    /// </summary>
    public bool IsCallable(string name)
    {
        // A custom source that claims one of these names wins, so the name is reported as not
        // callable even though it is listed below.
        return CallableFunctionNames.Contains(name) && !CustomSourceOwns(name);
    }

    /// <summary>
    /// Ordinal, matching the registries' case-sensitive lookup; "Integrate" is not in this set.
    /// </summary>
    private static readonly HashSet<string> CallableFunctionNames =
        new(StringComparer.Ordinal)
        {
            "solve_root", "diff", "diff_central", "diff2", "diff_n", "solve_ode",
            "integrate", "sum", "fit_nonlinear", "minimize_1d", "minimize_nd",
        };

    /// <summary>
    /// Invokes the domain function named <paramref name="name"/> with already-evaluated
    /// <paramref name="args"/>. Returns <c>false</c> — with no error — when <paramref name="name"/>
    /// is no engine domain function at all, so a caller embedding an expression language can
    /// treat it as a user-defined function and look it up elsewhere. <c>true</c> means it *is*
    /// one: whether the call succeeded or faulted (bad arity, unsupported element type,
    /// shape mismatch) is carried by <paramref name="result"/>.
    /// </summary>
    public bool TryInvoke(
        string name,
        IReadOnlyList<Value> args,
        NumericEvalOptions options,
        CancellationToken ct,
        out EngineResult<Value> result)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(options);

        // Build the invocation context once and share it across all custom sources.
        // InlineEngineDispatcher runs all work synchronously — no actual thread hop.
        if (_customSources.Count > 0)
        {
            // One context is built per call and shared by every custom source, with inline
            // dispatch so sources run on this thread.
            var ctx = new FunctionInvocationContext(options, InlineEngineDispatcher.Instance, ct);
            foreach (var source in _customSources)
            {
                // First source to claim the name wins; later sources and all built-ins are
                // skipped, which is how a host overrides a built-in name.
                if (source.TryInvoke(name, args, ctx, out result))
                    return true;
            }
        }

        // Order below fixes precedence when two families claim the same name: numeric, statistics,
        // base-N, date/text, financial, matrices, numerical methods.
        if (_numeric.TryInvoke(name, args, options, out result))
            return true;

        if (_statistics.TryInvoke(name, args, out result))
            return true;

        if (_baseN.TryInvoke(name, args, out result))
            return true;

        if (_dateBagText.TryInvoke(name, args, out result))
            return true;

        if (_financial.TryInvoke(name, args, out result))
            return true;

        // A cancellable matrix name never falls through to the synchronous TryInvoke, even when
        // TryInvokeAsync declines it.
        if (_matrices.IsCancellable(name))
        {
            // Inline dispatch completes the task before returning, so GetResult below does not
            // block a thread.
            if (_matrices.TryInvokeAsync(name, args, InlineEngineDispatcher.Instance, ct, out var task))
            {
                // InlineEngineDispatcher wraps the work with exactly one dispatch check
                // before invoking it, so the returned task is already in its terminal
                // state (RanToCompletion / Faulted / Canceled) — no thread hop, just
                // observe the result synchronously.
                result = task.GetAwaiter().GetResult();
                return true;
            }
        }
        else if (_matrices.TryInvoke(name, args, out result))
            return true;

        // Same split as matrices: cancellable names only take the async path, so the token is
        // observed.
        if (_numericalMethods.IsCancellable(name))
        {
            if (_numericalMethods.TryInvokeAsync(name, args, InlineEngineDispatcher.Instance, ct, out var task))
            {
                // The task is already terminal under inline dispatch; a canceled task surfaces
                // here as an exception to the caller.
                result = task.GetAwaiter().GetResult();
                return true;
            }
        }
        else if (_numericalMethods.TryInvoke(name, args, out result))
            return true;

        // No family claimed the name; false with a default result tells the caller to look
        // elsewhere.
        result = default;
        return false;
    }

    /// <summary>
    /// Whether <paramref name="name"/> is a domain function this engine can run, under any
    /// family — so the analyzer can reject a call with the wrong shape without also needing
    /// an input value to evaluate.
    /// </summary>
    public bool IsKnown(string name)
        => CustomSourceOwns(name) ||
           _numeric.TryGet(name, out _) ||
           _statistics.TryGet(name, out _) ||
           _baseN.TryGet(name, out _) ||
           _dateBagText.TryGet(name, out _) ||
           _financial.TryGet(name, out _) ||
           _matrices.TryGet(name, out _) ||
           _numericalMethods.TryGet(name, out _);

    /// <summary>
    /// Consulted by IsCallable and IsKnown, so a host name shadows a built-in in introspection too.
    /// </summary>
    private bool CustomSourceOwns(string name)
    {
        // Avoids enumerator setup on the common path with no host sources.
        if (_customSources.Count == 0) return false;
        foreach (var source in _customSources)
            if (source.TryGet(name, out _)) return true;
        return false;
    }
}

/// <summary>
/// The bundle of runtime services passed to a <see cref="ILeibnizFunctionSource"/> when it
/// is invoked through <see cref="FunctionDispatcher"/>. Carries enough context for
/// source implementations to use the same notion of cancellation, numeric precision and
/// dispatch as the rest of the engine — without holding bare references to
/// engine internals.
/// </summary>
public readonly struct FunctionInvocationContext
{
    public FunctionInvocationContext(
        NumericEvalOptions options,
        IEngineDispatcher dispatcher,
        CancellationToken cancellationToken)
    {
        // Both references are required so a source can use them without null-checks; the token may
        // be CancellationToken.None.
        Options = options ?? throw new ArgumentNullException(nameof(options));
        Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        CancellationToken = cancellationToken;
    }

    public NumericEvalOptions Options { get; }

    public IEngineDispatcher Dispatcher { get; }

    public CancellationToken CancellationToken { get; }
}
