namespace Meldero.Engine.Leibniz.NumericalMethods;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Provides numerical-methods functions for the evaluation engine.
/// </summary>
/// <remarks>
/// <para>
/// Entries are split by callability: data-only functions have a cancellation-aware body that
/// takes the already-evaluated arguments; the callback-receiving functions (<c>solve_root</c>,
/// <c>diff</c>, <c>diff_n</c>, <c>diff_central</c>, <c>diff2</c>, <c>solve_ode</c>,
/// <c>integrate</c>, <c>sum</c>, <c>fit_nonlinear</c>, <c>minimize_1d</c>, <c>minimize_nd</c>) are held-callable
/// entries (<see cref="CallableFunctions"/>) that reach their callback through
/// <see cref="CallableBridge"/>.
/// </para>
/// <para>
/// Failures are returned as diagnostics: domain errors <c>E3006</c>, convergence <c>E3008</c>,
/// infeasible-or-unbounded <c>E3009</c>, dimension mismatches <c>E7001</c>.
/// </para>
/// </remarks>
public sealed class NumericalMethodsFunctionRegistry : IFunctionRegistry
{
    /// <summary>
    /// Lookups use ordinal comparison, so function names are case-sensitive and match exactly.
    /// </summary>
    private readonly Dictionary<string, NumericalMethodsFunctionEntry> _entries
        = new(StringComparer.Ordinal);

    /// <summary>Initialises a new instance of the <see cref="NumericalMethodsFunctionRegistry"/> class.</summary>
    public NumericalMethodsFunctionRegistry()
    {
        RegisterAll();
    }

    /// <summary>Returns a value indicating whether a numerical-methods function is registered under <paramref name="name"/>.</summary>
    /// <param name="name">The exact numerical-methods name to resolve.</param>
    /// <param name="desc">Receives the descriptor on success; <c>null</c> otherwise.</param>
    /// <returns><c>true</c> when <paramref name="name"/> is a numerical-methods function.</returns>
    public bool TryGet(string name, out FunctionDescriptor? desc)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (_entries.TryGetValue(name, out var entry))
        {
            desc = entry.Descriptor;
            return true;
        }

        desc = null;
        return false;
    }

    /// <summary>Returns every registered descriptor.</summary>
    /// <returns>The numerical-methods catalog as descriptors.</returns>
    public IEnumerable<FunctionDescriptor> Enumerate() => _entries.Values.Select(static e => e.Descriptor);

    /// <summary>
    /// Reports whether the function registered under <paramref name="name"/> has a
    /// cancellation-aware body.
    /// </summary>
    public bool IsCancellable(string name) => _entries.TryGetValue(name, out var entry) && entry.IsCancellable;

    /// <summary>
    /// Synchronously invokes the numerical-methods function registered under <paramref name="name"/>
    /// with the already-evaluated <paramref name="args"/>. Declines names that are not registered
    /// or have no synchronous body; an arity mismatch is a diagnostic result, not a declination.
    /// </summary>
    /// <param name="name">The numerical-methods name to invoke.</param>
    /// <param name="args">The already-evaluated argument values.</param>
    /// <param name="result">Receives the completed evaluation result.</param>
    /// <returns><c>true</c> for a registered name with a synchronous body.</returns>
    public bool TryInvoke(string name, IReadOnlyList<Value> args, out EngineResult<Value> result)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(args);
        // Entries with no synchronous body, whether cancellable or callable, are declined here so
        // another path can handle them.
        if (!_entries.TryGetValue(name, out var entry) || entry.Body is null)
        {
            result = default;
            return false;
        }

        // CheckArity writes a failure result when the count is wrong, so returning true passes
        // that diagnostic to the caller as the outcome.
        if (!CheckArity(entry.Descriptor, args.Count, out result))
        {
            return true;
        }

        result = entry.Body(args);
        return true;
    }

    /// <summary>
    /// Starts a registered numerical-methods function on the supplied engine dispatcher.
    /// </summary>
    /// <param name="name">The engine-layer registered name.</param>
    /// <param name="args">Already-evaluated positional arguments.</param>
    /// <param name="dispatcher">The owning evaluation's background-work dispatcher.</param>
    /// <param name="ct">Cooperative work-cancellation token.</param>
    /// <param name="result">Receives the dispatched task when this registry owns <paramref name="name"/>.</param>
    /// <returns><c>true</c> for a registered name that is not a callable entry; otherwise <c>false</c>.</returns>
    public bool TryInvokeAsync(
        string name,
        IReadOnlyList<Value> args,
        IEngineDispatcher dispatcher,
        CancellationToken ct,
        out Task<EngineResult<Value>> result)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(dispatcher);

        // Callable entries are also found by this lookup. They are declined here, so callers must
        // route callable names through TryInvokeCallable.
        if (!_entries.TryGetValue(name, out var entry) || entry.CallableBody is not null)
        {
            result = null!;
            return false;
        }

        // A wrong-arity call is a normal result and fails before any worker is started.
        if (!CheckArity(entry.Descriptor, args.Count, out var shapeResult))
        {
            result = Task.FromResult(shapeResult);
            return true;
        }

        // The cancellable body gets the dispatcher's token, not ct directly, so cancellation
        // follows the worker's own lifetime.
        if (entry.CancellableBody is not null)
        {
            result = dispatcher.DispatchAsync(
                token => entry.CancellableBody(args, token),
                ct);
            return true;
        }

        var body = entry.Body;
        // The body is copied to a local before dispatch, so the lambda captures only the delegate
        // and ignores the token.
        result = dispatcher.DispatchAsync(_ => body(args), ct);
        return true;
    }

    private static bool CheckArity(FunctionDescriptor d, int argCount, out EngineResult<Value> result)
    {
        // Both bounds are inclusive. int.MaxValue as MaxArity means no upper limit, and ArityText
        // then shows it as "n".
        if (argCount < d.MinArity || argCount > d.MaxArity)
        {
            result = EngineResult<Value>.Fail(NumericalMethodsErrors.Dimension(
                $"{d.Name} takes {ArityText(d)} argument(s), got {argCount}"));
            return false;
        }

        result = default;
        return true;
    }

    // Arity text for diagnostics: a fixed count, or a min..max range ("n" when unbounded).
    private static string ArityText(FunctionDescriptor d) =>
        d.MinArity == d.MaxArity
            ? d.MinArity.ToString(CultureInfo.InvariantCulture)
            : $"{d.MinArity}..{(d.MaxArity == int.MaxValue ? "n" : d.MaxArity.ToString(CultureInfo.InvariantCulture))}";

    private void AddSync(string name, int minArity, int maxArity, string category, NumericalMethodsFunction body)
    {
        // Registering a name twice is a programming error raised while the constructor runs, not a
        // diagnostic returned to the caller.
        if (_entries.ContainsKey(name))
        {
            throw new InvalidOperationException($"Numerical-methods function '{name}' is already registered.");
        }

        _entries[name] = new NumericalMethodsFunctionEntry(new FunctionDescriptor(name, minArity, maxArity, category), body);
    }

    private void AddCancellable(string name, int minArity, int maxArity, string category, NumericalMethodsCancellableFunction body)
    {
        if (_entries.ContainsKey(name))
        {
            throw new InvalidOperationException($"Numerical-methods function '{name}' is already registered.");
        }

        // Body is explicitly null, so TryInvoke declines this entry and only TryInvokeAsync runs
        // it with a token.
        _entries[name] = new NumericalMethodsFunctionEntry(
            new FunctionDescriptor(name, minArity, maxArity, category),
            Body: null,
            body);
    }

    // ---- Callable functions ----

    private void AddCallable(string name, int minArity, int maxArity, string category, NumericalMethodsCallableFunction body)
    {
        if (_entries.ContainsKey(name))
        {
            throw new InvalidOperationException($"Numerical-methods function '{name}' is already registered.");
        }

        _entries[name] = new NumericalMethodsFunctionEntry(new FunctionDescriptor(name, minArity, maxArity, category), CallableBody: body);
    }

    /// <summary>
    /// Reports whether <paramref name="name"/> is a held-callable numerical-methods entry:
    /// <c>solve_root</c>, <c>diff</c>, <c>diff_n</c>, <c>diff_central</c>, <c>diff2</c>,
    /// <c>solve_ode</c>, <c>integrate</c>, <c>sum</c>, <c>fit_nonlinear</c>, <c>minimize_1d</c>, <c>minimize_nd</c>.
    /// </summary>
    /// <param name="name">The exact registered name.</param>
    /// <returns><c>true</c> for a held-callable entry.</returns>
    public bool IsCallable(string name) => _entries.TryGetValue(name, out var entry) && entry.IsCallable;

    /// <summary>
    /// Starts a held-callable numerical-methods function on the engine dispatcher. The callable
    /// counts as the first argument for the arity check; an arity mismatch is a normal Fail result.
    /// </summary>
    /// <param name="name">The callable-entry name.</param>
    /// <param name="bridge">The worker-side bridge used to apply the callable.</param>
    /// <param name="callable">The callback expression.</param>
    /// <param name="rest">Already-evaluated arguments AFTER the callable.</param>
    /// <param name="dispatcher">The owning evaluation's background-work dispatcher.</param>
    /// <param name="ct">Cooperative cancellation token.</param>
    /// <param name="result">Receives the dispatched task when this registry owns <paramref name="name"/>.</param>
    /// <returns><c>true</c> for a held-callable entry; otherwise <c>false</c>.</returns>
    public bool TryInvokeCallable(
        string name,
        CallableBridge bridge,
        Ir.IrExpression callable,
        IReadOnlyList<Value> rest,
        IEngineDispatcher dispatcher,
        CancellationToken ct,
        out System.Threading.Tasks.Task<EngineResult<Value>> result)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(bridge);
        ArgumentNullException.ThrowIfNull(callable);
        ArgumentNullException.ThrowIfNull(rest);
        ArgumentNullException.ThrowIfNull(dispatcher);

        // Entries that are not callable are declined here even when registered, so they go through
        // TryInvoke or TryInvokeAsync instead.
        if (!_entries.TryGetValue(name, out var entry) || entry.CallableBody is null)
        {
            result = null;
            return false;
        }

        // The descriptor arity counts the callable, so e.g. solve_root (2..3) accepts 1 or 2
        // values in rest.
        var total = rest.Count + 1; // the callable at index 0 plus the rest
        if (!CheckArity(entry.Descriptor, total, out var arityResult))
        {
            result = System.Threading.Tasks.Task.FromResult(arityResult);
            return true;
        }

        result = dispatcher.DispatchAsync(token => entry.CallableBody(bridge, callable, rest, token), ct);
        return true;
    }

    // ---- Registration ----

    private void RegisterAll()
    {
        // Root finding.
        AddCallable("solve_root", 2, 3, "numerical.rootfinding", CallableFunctions.SolveRoot);
        // Minimum and maximum arity must match the argument counts each body reads; callable
        // arities include the callback operand.
        AddCancellable("solve_poly", 1, 1, "numerical.rootfinding", DataFunctions.SolvePoly);

        // Differentiation and ODEs.
        AddCallable("diff", 2, 2, "numerical.differentiation", CallableFunctions.Diff);
        AddCallable("diff_central", 3, 3, "numerical.differentiation", CallableFunctions.DiffCentral);
        AddCallable("diff2", 2, 2, "numerical.differentiation", CallableFunctions.Diff2);
        AddCallable("diff_n", 3, 3, "numerical.differentiation", CallableFunctions.DiffN);
        AddCallable("solve_ode", 3, 4, "numerical.ode", CallableFunctions.SolveOde);

        // Quadrature.
        AddCallable("integrate", 3, 4, "numerical.quadrature", CallableFunctions.Integrate);

        // Summation over the whole numbers of a range.
        AddCallable("sum", 3, 3, "numerical.summation", CallableFunctions.Sum);

        // Interpolation.
        AddCancellable("interp", 3, 4, "numerical.interpolation", DataFunctions.Interp);
        AddCancellable("spline_natural", 3, 3, "numerical.interpolation", DataFunctions.SplineNatural);
        AddCancellable("spline_akima", 3, 3, "numerical.interpolation", DataFunctions.SplineAkima);
        AddCancellable("spline_monotone", 3, 3, "numerical.interpolation", DataFunctions.SplineMonotone);

        // Curve fitting.
        AddCancellable("fit_linear", 2, 2, "numerical.curvefitting", DataFunctions.FitLinear);
        AddCancellable("fit_polynomial", 3, 3, "numerical.curvefitting", DataFunctions.FitPolynomial);
        // fit_nonlinear takes the model callable as its first operand.
        AddCallable("fit_nonlinear", 4, 4, "numerical.curvefitting", CallableFunctions.FitNonlinear);

        // Discrete Fourier transform.
        AddCancellable("fft", 1, 1, "numerical.fft", DataFunctions.Fft);
        AddCancellable("ifft", 1, 1, "numerical.fft", DataFunctions.Ifft);
        AddCancellable("dft", 1, 1, "numerical.fft", DataFunctions.Dft);

        // Linear programming.
        AddCancellable("lp_simplex", 3, 5, "numerical.linearprogramming", DataFunctions.LpSimplex);

        // Optimisation: the objective is a callable in the first operand slot.
        AddCallable("minimize_1d", 3, 3, "numerical.optimization", CallableFunctions.Minimize1d);
        AddCallable("minimize_nd", 2, 3, "numerical.optimization", CallableFunctions.MinimizeNd);
    }
}
