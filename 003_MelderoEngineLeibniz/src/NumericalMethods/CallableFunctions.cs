using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.NumericalMethods;

/// <summary>
/// The <c>capability = callable_numerics</c> native routines — the dispatchers the engine wires the
/// general numerical methods to (design spec §7). Scalar-valued, free-variable first-class callable subjects
/// go through so the engine evaluates the full parameter-bound expression tree (resolving <c>@N</c> references
/// and re-entering <c>Evaluate</c>) on each call (field language requirements [R-EvaluateExpression]). Methods
/// whose callable input is a vector of parameters go through <c>CallNumericalVector</c> so the engine supplies
/// the <c>Vector&lt;Real&gt;</c> argument the method expects.
/// </summary>
/// <remarks>
/// <para>Every function here is a pure dispatcher: it decodes the engine references and scalar arguments, binds
/// a <see cref="CallableBridge"/> closure, invokes the corresponding procedural method routine, and wraps the
/// result in a typed output Value. ALL arithmetic lives in the methods; this layer carries no arithmetic beyond
/// the errors raised when its own input is degenerate (a root not bracketed). Resource-limit / memory pre-checks
/// for the arena are deferred.</para>
/// </remarks>
internal static class CallableFunctions
{
    /// <summary>
    ///     Capability <c>callable_numerics</c>, <c>CallNumericalNumeric</c>,
    ///     NativeFunction <c>solve_root</c> (design spec §7). Two modes, chosen by argument count (the compiler
    ///     validates arity against the manifest's <c>[min_args..max_args]</c>): a Newton solve from an initial
    ///     guess <c>x0</c>, or a bisection-backed Brent solve on the bracket <c>[a, b]</c> when both bounds are
    ///     given. <paramref name="rest"/> is <c>(x0)</c> or <c>(a, b)</c> of scalar Reals. Returns the root.
    /// </summary>
    public static EngineResult<Value> SolveRoot(
        CallableBridge bridge, IrExpression callable, IReadOnlyList<Value> rest, CancellationToken ct)
    {
        // The callable is bound once per call and reused for every evaluation the solver makes, so
        // a callable without exactly one free variable is rejected before any binding happens.
        if (!TryScalarVariable(bridge, callable, "solve_root", out string variable, out EngineResult<Value> error))
            return error;
        var fn = bridge.BindScalar(callable, variable);

        // Two extra arguments select the bracketing solve; any other count is read as the single
        // initial guess, since the arity itself is checked against the manifest before dispatch.
        if (rest.Count == 2)
        {
            // Bracketing mode: both bounds finite, f sign-opposite at the endpoints; Brent.
            if (!ReadReal(rest[0], out double a) || !ReadReal(rest[1], out double b))
                return Domain("solve_root", "bracket bounds a, b must be real scalars");
            // Both endpoints are evaluated here, before Brent runs, so a bad bracket surfaces as a
            // domain error naming the values rather than as a convergence failure.
            double fa = fn(a), fb = fn(b);
            if (!double.IsFinite(fa) || !double.IsFinite(fb))
                return Domain("solve_root", "f is not finite at a bracket endpoint");
            // Math.Sign of an exact zero is 0, so a root sitting on one endpoint only passes when
            // the other endpoint's value is non-zero; two zero endpoints compare equal and are
            // rejected.
            if (Math.Sign(fa) == Math.Sign(fb))
                return Domain("solve_root", $"f(a) and f(b) must have opposite signs. f({a}) = {fa}, f({b}) = {fb}");
            // The tolerance pair 1e-9 / 1e-12 and the 1000-iteration cap are shared with the
            // Newton, minimize_1d and ODE calls in this file.
            var brented = RootFinding.Brent(fn, a, b,
                NumericalMethodsOps.RelativeTolerance, NumericalMethodsOps.AbsoluteTolerance, NumericalMethodsOps.MaxIterations, ct);
            return brented.Converged
                ? NumericalMethodsValues.Scalar(brented.Root, "solve_root")
                : Convergence("solve_root", brented.Iterations);
        }
        else
        {
            // Newton mode does no bracket or finiteness pre-check; a divergent or non-finite run
            // comes back as a convergence error carrying its iteration count.
            if (!ReadReal(rest[0], out double x0)) return Domain("solve_root", "initial guess x0 must be a real scalar");
            var newton = RootFinding.Newton(fn, x0,
                NumericalMethodsOps.RelativeTolerance, NumericalMethodsOps.AbsoluteTolerance, NumericalMethodsOps.MaxIterations, ct);
            return newton.Converged
                ? NumericalMethodsValues.Scalar(newton.Root, "solve_root")
                : Convergence("solve_root", newton.Iterations);
        }
    }

    // ---- cap=callable_numerics: differentiation -----------------------------------------------

    /// <summary>Capability <c>callable_numerics</c>, NativeFunction <c>diff</c> — forward difference (design spec §7).</summary>
    /// <remarks>[R-2.1] f′(x) ≈ (f(x+h) − f(x)) / h with h = √ε · max(1, |x|).</remarks>
    public static EngineResult<Value> Diff(CallableBridge bridge, IrExpression callable, IReadOnlyList<Value> rest, CancellationToken ct)
        => Differentiate(bridge, callable, rest, "diff", (f, x) => Differentiation.Diff(f, x, ct));

    /// <summary>Capability <c>callable_numerics</c>, NativeFunction <c>diff_central</c> — four-point central difference (design spec §7).</summary>
    /// <remarks>[R-2.2] O(h⁴) accuracy. The step h is taken as an explicit argument (no auto-scaling).</remarks>
    public static EngineResult<Value> DiffCentral(CallableBridge bridge, IrExpression callable, IReadOnlyList<Value> rest, CancellationToken ct)
    {
        if (!TryScalarVariable(bridge, callable, "diff_central", out string variable, out EngineResult<Value> error)) return error;
        if (!ReadReal(rest[0], out double x0) || !ReadReal(rest[1], out double h))
            return Domain("diff_central", "x and step h must be real scalars");
        // A zero step would divide by zero inside the stencil, so it is refused here; a negative
        // step is allowed through.
        if (h == 0) return Domain("diff_central", "step h must be non-zero");
        return NumericalMethodsValues.Scalar(Differentiation.DiffCentral(bridge.BindScalar(callable, variable), x0, h, ct), "diff_central");
    }

    /// <summary>Capability <c>callable_numerics</c>, NativeFunction <c>diff2</c> — second derivative, three-point stencil (design spec §7).</summary>
    /// <remarks>[R-2.3] f″(x) ≈ (f(x+h) − 2f(x) + f(x−h)) / h².</remarks>
    public static EngineResult<Value> Diff2(CallableBridge bridge, IrExpression callable, IReadOnlyList<Value> rest, CancellationToken ct)
        => Differentiate(bridge, callable, rest, "diff2", (f, x) => Differentiation.Diff2(f, x, ct));

    /// <summary>Capability <c>callable_numerics</c>, NativeFunction <c>diff_n</c> — n-th derivative, n ≥ 1 (design spec §7).</summary>
    public static EngineResult<Value> DiffN(CallableBridge bridge, IrExpression callable, IReadOnlyList<Value> rest, CancellationToken ct)
    {
        if (!TryScalarVariable(bridge, callable, "diff_n", out string variable, out EngineResult<Value> error)) return error;
        if (!ReadReal(rest[0], out double x0)) return Domain("diff_n", "x must be a real scalar");
        BigInteger nRaw;
        // Orders below 1 are refused before the cast; the cast to int assumes n fits in an int,
        // since a larger BigInteger would not convert.
        if (!NumericValues.TryToInteger(rest[1], out nRaw) || nRaw < 1) return Domain("diff_n", "derivative order n must be a positive integer");
        int n = (int)nRaw;
        return NumericalMethodsValues.Scalar(Differentiation.DiffN(bridge.BindScalar(callable, variable), x0, n, ct), "diff_n");
    }

    /// <summary>
    /// Shared shell for the scalar differentiation dispatchers: bind the single free variable, read the evaluation
    /// point, apply the chosen formula, wrap the Real. Keeps each public entry point to its formula application.
    /// </summary>
    private static EngineResult<Value> Differentiate(
        CallableBridge bridge, IrExpression callable, IReadOnlyList<Value> rest, string fn, Func<Func<double, double>, double, double> compute)
    {
        if (!TryScalarVariable(bridge, callable, fn, out string variable, out EngineResult<Value> error)) return error;
        if (!ReadReal(rest[0], out double x0)) return Domain(fn, "evaluation point x must be a real scalar");
        return NumericalMethodsValues.Scalar(compute(bridge.BindScalar(callable, variable), x0), fn);
    }

    // ---- cap=callable_numerics: initial value problem ------------------------------------------

    /// <summary>
    /// Capability <c>callable_numerics</c>, NativeFunction <c>solve_ode</c> (design spec §7). The right-hand side
    /// <c>callable</c> is <c>f(t, y)</c>; its free variables name the two ODE arguments in sorted order — the first is
    /// bound to the time, the second to the state. <paramref name="rest"/> is <c>(t_span, y0[, method])</c>: a
    /// <c>t_span</c> <c>Bag[t0, tf]</c>, a scalar initial state <c>y0</c> (lifted to <c>[y0]</c>), and an optional
    /// Text method selector defaulting to <c>"rk45"</c>. Returns a <c>Bag</c> of <c>[t, y]</c> pairs, both decimals.
    /// </summary>
    public static EngineResult<Value> SolveOde(
        CallableBridge bridge, IrExpression callable, IReadOnlyList<Value> rest, CancellationToken ct)
    {
        // Free variables come back in sorted order, so the first name is bound to time and the
        // second to the state regardless of how the expression spells f(t, y).
        IReadOnlyList<string> vars = bridge.FreeVariables(callable);
        if (vars.Count is < 1 or > 2)
            return Domain("solve_ode", "the right-hand side f(t, y) must reference one or two free variables");
        string tVar = vars[0];
        // With a single free variable, t and y are bound to the same name, so an autonomous f(y)
        // sees the time value on each call as well as the state.
        string yVar = vars.Count == 2 ? vars[1] : vars[0];

        // The second out value of TryReadRealBag is discarded; only the length is checked, so t0 >
        // tf is passed to the integrator unchanged.
        if (!NumericalMethodsValues.TryReadRealBag(rest[0], out double[] tSpan, out _) || tSpan.Length != 2)
            return Domain("solve_ode", "t_span must be a Bag [t0, tf]");
        if (!ReadReal(rest[1], out double y0))
            return Domain("solve_ode", "this v1 wiring supports a scalar y0 (a system y0 Bag is a follow-up)");

        // Only a three-argument call carries a selector; it is validated for the error it can
        // raise, and RK45 runs either way.
        if (rest.Count == 3 && !ValidateOdeMethod(rest[2], out EngineResult<Value> methodErr))
            return methodErr;

        Func<double, double, double> rhs = bridge.BindOde(callable, tVar, yVar);
        // The scalar state is lifted to a one-element vector for the system integrator, and
        // element 0 is unwrapped from each point below.
        var r = Ode.SolveRk45((t, y) => [rhs(t, y[0])], tSpan[0], tSpan[1], [y0],
            NumericalMethodsOps.RelativeTolerance, NumericalMethodsOps.AbsoluteTolerance, NumericalMethodsOps.MaxOdeSteps, ct);
        if (!r.Converged) return Convergence("solve_ode", r.Steps);

        var pairs = new List<Value>(r.Points.Count);
        foreach (OdeSolutionPoint p in r.Points)
            pairs.Add(NumericalMethodsValues.ResultBag([Value.Decimal((decimal)p.T, null), Value.Decimal((decimal)p.Y[0], null)]));
        return EngineResult<Value>.Ok(Value.Bag(pairs, null));
    }

    // ---- cap=callable_numerics: numerical integration ------------------------------------------

    /// <summary>
    /// Capability <c>callable_numerics</c>, NativeFunction <c>integrate</c> (design spec §7). <paramref name="rest"/> is
    /// <c>(a, b[, method])</c>: real bounds and an optional Text method selector — <c>"GaussKronrod"</c> (default, §2.7)
    /// or <c>"TanhSinh"</c> (§2.8, the endpoint-singularity adaptive rule).
    /// </summary>
    public static EngineResult<Value> Integrate(
        CallableBridge bridge, IrExpression callable, IReadOnlyList<Value> rest, CancellationToken ct)
    {
        if (!TryScalarVariable(bridge, callable, "integrate", out string variable, out EngineResult<Value> error)) return error;
        if (!ReadReal(rest[0], out double a) || !ReadReal(rest[1], out double b))
            return Domain("integrate", "bounds a, b must be real scalars");
        QuadratureMethod method = QuadratureMethod.GaussKronrod;
        if (rest.Count == 3 && !TryParseQuadratureMethod(rest[2], out method))
            return Domain("integrate", "unknown quadrature method (valid: GaussKronrod, TanhSinh)");
        var r = Quadrature.Integrate(bridge.BindScalar(callable, variable), a, b, method,
            NumericalMethodsOps.RelativeTolerance, NumericalMethodsOps.AbsoluteTolerance, ct);
        // Quadrature reports no iteration count, so the convergence error carries 0.
        return r.Converged ? NumericalMethodsValues.Scalar(r.Value, "integrate") : Convergence("integrate", 0);
    }

    /// <summary>
    /// Capability <c>callable_numerics</c>, NativeFunction <c>sum</c>, the Σ key's summation. <paramref name="rest"/> is
    /// <c>(from, to)</c>: whole-number bounds; the callable's free variable runs over the whole numbers from..to.
    /// </summary>
    public static EngineResult<Value> Sum(
        CallableBridge bridge, IrExpression callable, IReadOnlyList<Value> rest, CancellationToken ct)
    {
        if (!TryScalarVariable(bridge, callable, "sum", out string variable, out EngineResult<Value> error)) return error;
        if (!NumericValues.TryToInteger(rest[0], out BigInteger from) || !NumericValues.TryToInteger(rest[1], out BigInteger to))
            return Domain("sum", "bounds from, to must be whole numbers");
        return NumericalMethodsValues.Scalar(Summation.Sum(bridge.BindScalar(callable, variable), from, to, ct), "sum");
    }

    // ---- cap=callable_numerics: curve fitting + optimization -----------------------------------

    /// <summary>
    /// Capability <c>callable_numerics</c>, NativeFunction <c>fit_nonlinear</c> (design spec §7, 05-references.md
    /// §3.4 ). The model <c>callable</c> is <c>f(x; p)</c>; its two free variables are the evaluation point
    /// and the parameter vector, taken in sorted order. <paramref name="rest"/> is <c>(xs, ys, start)</c>.
    /// </summary>
    public static EngineResult<Value> FitNonlinear(
        CallableBridge bridge, IrExpression callable, IReadOnlyList<Value> rest, CancellationToken ct)
    {
        IReadOnlyList<string> vars = bridge.FreeVariables(callable);
        if (vars.Count != 2)
            return Domain("fit_nonlinear", "the model must reference exactly two free variables: the x value and the parameter vector");

        if (!NumericalMethodsValues.TryReadRealBag(rest[0], out double[] x, out _)
            || !NumericalMethodsValues.TryReadRealBag(rest[1], out double[] y, out _))
            return Domain("fit_nonlinear", "xs and ys must be Bags of reals");
        // A length mismatch is a dimension error, not a domain error, so callers can tell it apart
        // from a bad argument type.
        if (x.Length != y.Length)
            return EngineResult<Value>.Fail(NumericalMethodsErrors.Dimension($"fit_nonlinear: xs has {x.Length} points, ys has {y.Length}"));
        if (!NumericalMethodsValues.TryReadRealBag(rest[2], out double[] start, out _) || start.Length == 0)
            return Domain("fit_nonlinear", "start must be a non-empty Bag of initial parameters");

        // vars[0] is bound to the x value and vars[1] to the parameter vector, following the
        // sorted order of the free-variable names.
        var r = CurveFitting.FitNonlinear(bridge.BindModel(callable, vars[0], vars[1]), x, y, start,
            1000, ct);
        return r.Converged
            ? EngineResult<Value>.Ok(NumericalMethodsValues.ResultBag([
                NumericalMethodsValues.RealBag(r.Parameters),
                Value.Decimal((decimal)r.RSquared, null),
                Value.Decimal((decimal)r.Iterations, null)]))
            : Convergence("fit_nonlinear", r.Iterations);
    }

    /// <summary>
    /// Capability <c>callable_numerics</c>, NativeFunction <c>minimize_1d</c> (design spec §7, 05-references.md
    /// §5.4 ). <paramref name="rest"/> is the bracket <c>[minX, maxX]</c>.
    /// </summary>
    public static EngineResult<Value> Minimize1d(
        CallableBridge bridge, IrExpression callable, IReadOnlyList<Value> rest, CancellationToken ct)
    {
        if (!TryScalarVariable(bridge, callable, "minimize_1d", out string variable, out EngineResult<Value> error)) return error;
        if (!ReadReal(rest[0], out double a) || !ReadReal(rest[1], out double b))
            return Domain("minimize_1d", "bracket bounds a, b must be real scalars");
        var r = Optimization.Minimize1d(bridge.BindScalar(callable, variable), a, b,
            NumericalMethodsOps.RelativeTolerance, NumericalMethodsOps.AbsoluteTolerance, NumericalMethodsOps.MaxIterations, ct);
        return r.Converged
            ? EngineResult<Value>.Ok(NumericalMethodsValues.ResultBag([Value.Decimal((decimal)r.MinimumX, null), Value.Decimal((decimal)r.MinimumValue, null)]))
            : Convergence("minimize_1d", r.Iterations);
    }

    /// <summary>
    /// Capability <c>callable_numerics</c>, NativeFunction <c>minimize_nd</c> (design spec §7, 05-references.md
    /// §5.4 ). The objective <c>callable</c> is <c>f(p)</c> over a single Vector of parameters.
    /// </summary>
    public static EngineResult<Value> MinimizeNd(
        CallableBridge bridge, IrExpression callable, IReadOnlyList<Value> rest, CancellationToken ct)
    {
        IReadOnlyList<string> vars = bridge.FreeVariables(callable);
        if (vars.Count != 1)
            return Domain("minimize_nd", "f must reference exactly one free variable: the parameter vector");
        if (!NumericalMethodsValues.TryReadRealBag(rest[0], out double[] x0, out _) || x0.Length == 0)
            return Domain("minimize_nd", "x0 must be a non-empty Bag of initial parameters");

        MinimizeMethod method = MinimizeMethod.NelderMead;
        // Only a second argument carries a selector; without one the search uses Nelder–Mead.
        if (rest.Count == 2 && !TryParseMinimizeMethod(rest[1], out method))
            return Domain("minimize_nd", "unknown optimization method (valid: NelderMead, Bfgs)");

        // The 1e-9 tolerance here is a single tolerance, unlike the tolerance pairs passed to the
        // scalar solvers.
        var r = Optimization.MinimizeNd(bridge.BindVector(callable, vars[0]), x0, method,
            1e-9, 1000, ct);
        return r.Converged
            ? EngineResult<Value>.Ok(NumericalMethodsValues.ResultBag([
                NumericalMethodsValues.RealBag(r.MinimumX),
                Value.Decimal((decimal)r.MinimumValue, null),
                Value.Decimal((decimal)r.Iterations, null)]))
            : Convergence("minimize_nd", r.Iterations);
    }

    // ---- Argument decoding (callables, scalars, errors) -------------------------------------

    /// <summary>
    /// Verify the callable has exactly one free variable and report it. The general numerical methods bind their
    /// callable once per solve to a single scalar; a multi-variable callable needs a different arity-bridging route
    /// and is not in this slice.
    /// </summary>
    private static bool TryScalarVariable(CallableBridge bridge, IrExpression callable, string fn, out string variable, out EngineResult<Value> err)
    {
        IReadOnlyList<string> vars = bridge.FreeVariables(callable);
        if (vars.Count != 1)
        {
            // The out values are set on the failure path too because C# requires every out
            // parameter to be assigned before return.
            variable = string.Empty;
            err = Domain(fn, vars.Count == 0
                ? "the callable f has no free variable (it is constant)"
                : $"the callable f must have exactly one free variable, found {vars.Count}");
            return false;
        }
        variable = vars[0];
        err = default;
        return true;
    }

    /// <summary>
    /// Read a Value as a real scalar double (promotion = required). Returns false for a non-scalar
    /// or non-real argument; the caller fails with a domain error naming the failure.
    /// </summary>
    private static bool ReadReal(Value v, out double value)
    {
        if (NumericValues.IsRealScalar(v)) { value = NumericValues.ToDouble(v); return true; }
        value = 0.0; return false;
    }

    /// <summary>
    /// Validate the ODE integrator selector. v1 ships the RK45 integrator only. <paramref name="v"/> is a <c>Text</c>
    /// Value; a non-Text selector (an Integer, Boolean, …) is rejected here so a caller's bug surfaces as a structured
    /// domain error naming the unsupported selector rather than silently falling through to RK45.
    /// </summary>
    private static bool ValidateOdeMethod(Value v, out EngineResult<Value> err)
    {
        // The rk45 match ignores case, while the quadrature and minimize selectors below are
        // matched exactly, so "tanhsinh" is rejected but "RK45" is accepted.
        if (v.Kind == ValueKind.Text && v.AsText.Equals("rk45", StringComparison.OrdinalIgnoreCase))
        {
            err = default;
            return true;
        }
        err = Domain("solve_ode", v.Kind == ValueKind.Text
            ? "method '" + v.AsText + "' is not supported (v1 supports only rk45)"
            : "method must be a Text selector");
        return false;
    }

    /// <summary>Parse a quadrature method selector; returns false for an unrecognized one.</summary>
    private static bool TryParseQuadratureMethod(Value v, out QuadratureMethod method)
    {
        // The default is written before the Kind check so the out parameter is assigned on every
        // return path.
        method = QuadratureMethod.GaussKronrod;
        if (v.Kind != ValueKind.Text) return false;
        switch (v.AsText)
        {
            case "GaussKronrod": method = QuadratureMethod.GaussKronrod; return true;
            case "TanhSinh":     method = QuadratureMethod.TanhSinh;     return true;
            default:             return false;
        }
    }

    /// <summary>
    /// Parse an optimization method selector; returns false for an unrecognized one. Mirrors
    /// <see cref="TryParseQuadratureMethod"/> — same Text-selector contract, same structured-domain-error fallback.
    /// </summary>
    private static bool TryParseMinimizeMethod(Value v, out MinimizeMethod method)
    {
        method = MinimizeMethod.NelderMead;
        if (v.Kind != ValueKind.Text) return false;
        switch (v.AsText)
        {
            case "NelderMead": method = MinimizeMethod.NelderMead; return true;
            case "Bfgs":       method = MinimizeMethod.Bfgs; return true;
            default:           return false;
        }
    }

    // ---- Structured function errors ----------------------------------------------------------

    private static EngineResult<Value> Domain(string fn, string input) =>
        EngineResult<Value>.Fail(NumericalMethodsErrors.Domain(fn, input));

    private static EngineResult<Value> Convergence(string method, int iterations) =>
        EngineResult<Value>.Fail(NumericalMethodsErrors.Convergence(method, iterations));
}
