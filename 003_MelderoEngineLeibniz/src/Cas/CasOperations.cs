/*
 * Exposes the CAS algorithms in two ways. The synchronous methods run directly on the CAS
 * expression tree. The async wrappers take an engine IR expression, convert it to CAS form, run
 * the algorithm through the caller's dispatcher, and convert the result back to IR inside an
 * EngineResult. Bad arguments and conversion failures are caught before dispatch and returned as
 * already-completed failed tasks, so the dispatcher is not called for them. Inside the dispatched
 * work, named algorithm exceptions become domain errors, or an unevaluated solve call for
 * unsolvable equations. RunUnary and TryBridgeToCas carry the shared convert-dispatch-convert path
 * for the one-input operations.
 */
using System.Threading;
using System.Threading.Tasks;
using Meldero.Engine.Leibniz.Cas.Bridge;
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Cas.Operations;
using Meldero.Engine.Leibniz.Ir;
using IrExpr = Meldero.Engine.Leibniz.Ir.IrExpression;
using CasExpr = Meldero.Engine.Leibniz.Cas.Ir.CasExpression;

namespace Meldero.Engine.Leibniz.Cas;

/// <summary>
/// CAS operations, in two forms (doc/CAS Math System.md).
///
/// Sync (below): pure functions over the CAS IR. The only cooperative state is the CancellationToken.
///
/// Async (Simplify/Expand/Factor/Solve/Integrate/Limit/...): run through the IEngineDispatcher passed in per call
/// (doc/Leibniz_Engine.md $5.6).
/// </summary>
public static class CasOperations
{
    /// <summary>Simplification (the normal form; doc/CAS Math System.md $5.1).</summary>
    public static CasExpr Simplify(CasExpr expr, CancellationToken ct = default)
        => CasSimplification.Simplify(expr, ct);

    /// <summary>Algebraic expansion (doc/CAS Math System.md $5.2).</summary>
    public static CasExpr Expand(CasExpr expr, CancellationToken ct = default)
        => CasExpansion.Expand(expr, ct);

    /// <summary>Factorization (doc/CAS Math System.md $5.3).</summary>
    public static CasExpr Factor(CasExpr expr, CancellationToken ct = default)
        => CasFactorization.Factor(expr, ct);

    /// <summary>Symbolic differentiation with a derivative order (doc/CAS Math System.md $5.4).</summary>
    public static CasExpr Differentiate(CasExpr expr, string variable, int order, CancellationToken ct = default)
        => CasDifferentiation.Differentiate(expr, variable, order, ct);

    /// <summary>Truncated series about a center (doc/CAS Math System.md $5.5).</summary>
    public static CasExpr Series(CasExpr expr, string variable, CasExpr center, int order, CancellationToken ct = default)
        => CasSeries.Series(expr, variable, center, order, ct);

    /// <summary>Symbolic integration (doc/CAS Math System.md $5.6).</summary>
    public static CasExpr Integrate(CasExpr expr, string variable, CancellationToken ct = default)
        => CasIntegration.Integrate(expr, variable, ct);

    /// <summary>Definite integration between two limits (doc/CAS Math System.md $5.6).</summary>
    public static CasExpr IntegrateDefinite(CasExpr expr, string variable, CasExpr lower, CasExpr upper,
        CancellationToken ct = default)
        => CasIntegration.IntegrateDefinite(expr, variable, lower, upper, ct);

    /// <summary>Symbolic limits with direction (doc/FrozenLimit.md).</summary>
    public static CasExpr Limit(CasExpr expr, string variable, CasLimit.Target target,
        CasLimit.Direction direction = CasLimit.Direction.Both, CancellationToken ct = default)
        => CasLimit.Limit(expr, variable, target, direction, ct);

    /// <summary>Solving for a single variable (doc/CAS Math System.md $5.7).</summary>
    public static IReadOnlyList<CasExpr> Solve(CasExpr expr, string variable, CancellationToken ct = default)
        => CasSolve.Solve(expr, variable, ct);

    /// <summary>Linear-system solving (doc/CAS Math System.md $5.7).</summary>
    public static CasSolve.SystemSolution SolveLinearSystem(IReadOnlyList<CasExpr> equations,
        IReadOnlyList<string> variables, CancellationToken ct = default)
        => CasSolve.SolveLinearSystem(equations, variables, ct);

    /// <summary>Direct symbolic substitution of a term for a variable (doc/CAS Math System.md "Direct
    /// symbolic substitution"; doc/Leibniz_Engine.md $4.4).</summary>
    public static CasExpr Substitute(CasExpr expr, string variable, CasExpr value)
    {
        // Only this sync entry point checks its own arguments: a null expression or value throws
        // ArgumentNullException, and a null or empty variable name throws ArgumentException,
        // before CasSeries is reached.
        ArgumentNullException.ThrowIfNull(expr);
        ArgumentException.ThrowIfNullOrEmpty(variable);
        ArgumentNullException.ThrowIfNull(value);
        return CasSeries.Substitute(expr, variable, value);
    }

    // --- IR-ecosystem entry points (doc/Leibniz_Engine.md $5.6) ---
    // The wrappers map failures to EngineResult: CasSolve.NoSolutionException -> a domain error;
    // CasSolve.UnsolvableException -> a symbolic answer.
    //
    // Conversion happens inside the wrapper, not at the call site: a malformed expression is a
    // domain error on the same EngineResult rail, never an exception crossing the registry.

    public static Task<EngineResult<IrExpr>> SimplifyAsync(IrExpr expr, IEngineDispatcher dispatcher, CancellationToken ct)
        => RunUnary("simplify", expr, dispatcher, ct, CasSimplification.Simplify);

    /// <summary>
    /// Like SimplifyAsync, this goes through RunUnary, so a conversion failure comes back as a
    /// completed failed task without reaching the dispatcher.
    /// </summary>
    public static Task<EngineResult<IrExpr>> ExpandAsync(IrExpr expr, IEngineDispatcher dispatcher, CancellationToken ct)
        => RunUnary("expand", expr, dispatcher, ct, CasExpansion.Expand);

    public static Task<EngineResult<IrExpr>> FactorAsync(IrExpr expr, IEngineDispatcher dispatcher, CancellationToken ct)
        => RunUnary("factor", expr, dispatcher, ct, CasFactorization.Factor);

    /// <summary>
    /// Variable is passed through unchecked; only the dispatcher, the order and the expression's
    /// convertibility are checked here.
    /// </summary>
    public static Task<EngineResult<IrExpr>> DiffAsync(IrExpr expr, string variable, int order, IEngineDispatcher dispatcher, CancellationToken ct)
    {
        // A null dispatcher throws rather than becoming an EngineResult, because nothing could run
        // the work.
        ArgumentNullException.ThrowIfNull(dispatcher);
        // Orders below 1 are rejected before conversion: order 0 yields the domain error
        // "derivative order 0 is less than 1" instead of returning the expression unchanged.
        if (order < 1)
            return Task.FromResult(EngineResult<IrExpr>.Fail(CasErrors.Domain("diff", $"derivative order {order} is less than 1")));
        if (!TryBridgeToCas("diff", expr, out var cas, out var err))
            return Task.FromResult(EngineResult<IrExpr>.Fail(err));
        // The lambda captures the converted expression and uses the token the dispatcher hands it,
        // not ct directly.
        return dispatcher.DispatchAsync(token =>
            EngineResult<IrExpr>.Ok(CasBridge.ToIr(CasDifferentiation.Differentiate(cas, variable, order, token))), ct);
    }

    public static Task<EngineResult<IrExpr>> SeriesAsync(IrExpr expr, string variable, IrExpr center, int order,
        IEngineDispatcher dispatcher, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        // Unlike differentiation, order 0 is accepted here; only negative orders such as -1 are
        // rejected.
        if (order < 0)
            return Task.FromResult(EngineResult<IrExpr>.Fail(CasErrors.Domain("series", $"series order {order} is negative")));
        // The || short-circuits: the center is converted only if the expression converted, and err
        // holds the error from whichever conversion failed.
        if (!TryBridgeToCas("series", expr, out var cas, out var err) || !TryBridgeToCas("series", center, out var centerCas, out err))
            return Task.FromResult(EngineResult<IrExpr>.Fail(err));
        return dispatcher.DispatchAsync(token =>
        {
            try
            {
                return EngineResult<IrExpr>.Ok(CasBridge.ToIr(CasSeries.Series(cas, variable, centerCas, order, token)));
            }
            catch (CasSeries.SingularityException)
            {
                // Only SingularityException is mapped here, to a domain error that points the user
                // at laurent(). Any other exception leaves the delegate unhandled by this method.
                return EngineResult<IrExpr>.Fail(
                    CasErrors.Domain("series", "expansion point is a singularity; use laurent() instead"));
            }
        }, ct);
    }

    /// <summary>
    /// The lambda captures variable so the two-argument integrator fits RunUnary's (expression,
    /// token) signature.
    /// </summary>
    public static Task<EngineResult<IrExpr>> IntegrateAsync(IrExpr expr, string variable, IEngineDispatcher dispatcher, CancellationToken ct)
        => RunUnary("integrate", expr, dispatcher, ct, (cas, token) => CasIntegration.Integrate(cas, variable, token));

    public static Task<EngineResult<IrExpr>> IntegrateDefiniteAsync(IrExpr expr, string variable, IrExpr lower, IrExpr upper,
        IEngineDispatcher dispatcher, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        // The expression, lower limit and upper limit are converted in that order. The first
        // failure stops the chain, and its error, tagged "integrate", is returned.
        if (!TryBridgeToCas("integrate", expr, out var cas, out var err)
            || !TryBridgeToCas("integrate", lower, out var lo, out err)
            || !TryBridgeToCas("integrate", upper, out var hi, out err))
            return Task.FromResult(EngineResult<IrExpr>.Fail(err));
        return dispatcher.DispatchAsync(token =>
            EngineResult<IrExpr>.Ok(CasBridge.ToIr(CasIntegration.IntegrateDefinite(cas, variable, lo, hi, token))), ct);
    }

    public static Task<EngineResult<IrExpr>> LimitAsync(IrExpr expr, string variable, CasLimit.Target target,
        CasLimit.Direction direction, IEngineDispatcher dispatcher, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        // The target is checked for null before conversion; direction is an enum value and needs
        // no check.
        ArgumentNullException.ThrowIfNull(target);
        if (!TryBridgeToCas("limit", expr, out var cas, out var err))
            return Task.FromResult(EngineResult<IrExpr>.Fail(err));
        return dispatcher.DispatchAsync(token =>
        {
            try
            {
                return EngineResult<IrExpr>.Ok(CasBridge.ToIr(CasLimit.Limit(cas, variable, target, direction, token)));
            }
            catch (CasLimit.DoesNotExistException ex)
            {
                // A limit that does not exist becomes a domain error carrying the rendered input
                // expression and the exception's message.
                return EngineResult<IrExpr>.Fail(CasErrors.Domain("limit", CasRender.ToDisplay(cas), ex.Message));
            }
        }, ct);
    }

    public static Task<EngineResult<IrExpr>> SolveAsync(IrExpr equation, string variable, IEngineDispatcher dispatcher, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        if (!TryBridgeToCas("solve", equation, out var cas, out var err))
            return Task.FromResult(EngineResult<IrExpr>.Fail(err));
        return dispatcher.DispatchAsync(token =>
        {
            try
            {
                // An empty root list is not an error here: it produces an empty bag as a
                // successful result.
                IReadOnlyList<CasExpr> roots = CasSolve.Solve(cas, variable, token);
                var elements = new List<IrExpr>(roots.Count);
                foreach (CasExpr root in roots)
                    elements.Add(new BagNamedElement { Name = variable, Expression = CasBridge.ToIr(root) });
                return EngineResult<IrExpr>.Ok(new BagLiteral { Elements = elements });
            }
            catch (CasSolve.NoSolutionException ex)
            {
                // The rendered equation and the exception message go into the domain error, so the
                // user sees which input had no solution.
                return EngineResult<IrExpr>.Fail(CasErrors.Domain("solve", CasRender.ToDisplay(cas), ex.Message));
            }
            catch (CasSolve.UnsolvableException)
            {
                // Inert pass-through: the call stays symbolic instead of becoming an error.
                return EngineResult<IrExpr>.Ok(new FunctionCall
                {
                    Name = "solve",
                    Args = new List<IrExpr> { CasBridge.ToIr(cas), new VariableReference { Name = variable } },
                });
            }
        }, ct);
    }

    /// <summary>Solves a linear system; the result is the assignment tuple ⦃x ≡ 0, y ≡ 1⦄ in the order the
    /// variables were given.</summary>
    public static Task<EngineResult<IrExpr>> SolveSystemAsync(IReadOnlyList<IrExpr> equations,
        IReadOnlyList<string> variables, IEngineDispatcher dispatcher, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        // Equations and variables are checked only for the list itself; element contents are left
        // to conversion and the solver.
        ArgumentNullException.ThrowIfNull(equations);
        ArgumentNullException.ThrowIfNull(variables);
        var casEquations = new List<CasExpr>(equations.Count);
        // Every equation is converted before dispatch; the first that fails returns its error, and
        // the remaining ones are not converted.
        foreach (IrExpr equation in equations)
        {
            if (!TryBridgeToCas("solve", equation, out var cas, out var err))
                return Task.FromResult(EngineResult<IrExpr>.Fail(err));
            casEquations.Add(cas);
        }
        return dispatcher.DispatchAsync(token =>
        {
            try
            {
                CasSolve.SystemSolution solution = CasSolve.SolveLinearSystem(casEquations, variables, token);
                var elements = new List<IrExpr>(solution.Assignments.Count);
                // The output follows the caller's variable order, not the order of the assignment
                // map. Variables with no assignment are left out, so the bag can have fewer
                // elements than there are variables. A repeated name appears once per repetition.
                foreach (string name in variables)
                {
                    if (solution.Assignments.TryGetValue(name, out CasExpr value))
                        elements.Add(new BagNamedElement { Name = name, Expression = CasBridge.ToIr(value) });
                }
                return EngineResult<IrExpr>.Ok(new BagLiteral { Elements = elements });
            }
            catch (CasSolve.NoSolutionException ex)
            {
                // All equations are rendered into one bracketed, "; "-separated list, because the
                // failure belongs to the system as a whole.
                string equationsText = "[" + string.Join("; ", casEquations.Select(CasRender.ToDisplay)) + "]";
                return EngineResult<IrExpr>.Fail(CasErrors.Domain("solve", equationsText, ex.Message));
            }
            catch (CasSolve.UnsolvableException)
            {
                // Inert pass-through: the call stays symbolic instead of becoming an error.
                return EngineResult<IrExpr>.Ok(new FunctionCall
                {
                    Name = "solve",
                    Args = new List<IrExpr>
                    {
                        new BagLiteral { Elements = casEquations.Select(CasBridge.ToIr).ToList() },
                        new BagLiteral { Elements = variables.Select(v => (IrExpr)new VariableReference { Name = v }).ToList() },
                    },
                });
            }
        }, ct);
    }

    /// <summary>
    /// Shared path for operations that take only an expression and a token: check the dispatcher,
    /// convert, then dispatch the algorithm and convert its result back to IR.
    /// </summary>
    private static Task<EngineResult<IrExpr>> RunUnary(string function, IrExpr expr, IEngineDispatcher dispatcher,
        CancellationToken ct, Func<CasExpr, CancellationToken, CasExpr> algorithm)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        if (!TryBridgeToCas(function, expr, out var cas, out var err))
            return Task.FromResult(EngineResult<IrExpr>.Fail(err));
        return dispatcher.DispatchAsync(token => EngineResult<IrExpr>.Ok(CasBridge.ToIr(algorithm(cas, token))), ct);
    }

    /// <summary>
    /// Only CasBridgeException is turned into an error; the function name labels the domain error.
    /// Callers must read cas only when this returns true and error only when it returns false,
    /// since the other is set to null!.
    /// </summary>
    private static bool TryBridgeToCas(string function, IrExpr expr, out CasExpr cas, out EngineError error)
    {
        try
        {
            cas = CasBridge.ToCas(expr);
            error = null!;
            return true;
        }
        catch (CasBridgeException ex)
        {
            cas = null!;
            error = CasErrors.Domain(function, ex.Message);
            return false;
        }
    }
}
