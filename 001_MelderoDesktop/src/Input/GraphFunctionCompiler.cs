using System.Text.RegularExpressions;
using Meldero.Desktop.Notebook;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Units;
using Meldero.Engine.Tape.Session;

namespace Meldero.Desktop.Input;

/// <summary>A y = f(x) row that parsed: its expression and f bound over the engine's evaluator.</summary>
public sealed class CompiledFunction
{
    internal CompiledFunction(IrExpression expression, Func<double, double> evaluate)
    {
        Expression = expression;
        Evaluate = evaluate;
    }

    public IrExpression Expression { get; }

    /// <summary>f(x); NaN where the expression has no real value.</summary>
    public Func<double, double> Evaluate { get; }
}

/// <summary>The outcome of compiling one row: empty, a function, or the error to show on the row.</summary>
public readonly record struct GraphFunctionParse(bool IsEmpty, bool Success, CompiledFunction? Function, string? Error);

/// <summary>
/// Compiles the graph rows' textbook input (x², 2x + 1, 0.6sin(xy)) through Church into the
/// engine's IR and binds it over the Leibniz expression evaluator.
/// </summary>
public sealed class GraphFunctionCompiler
{
    private static readonly double[] Probes = [0.5, -0.5, 1.7, -2.3];
    private readonly ChurchTapeInputParser _parser = new();
    private readonly ExpressionEvaluator _evaluator = new(new FunctionDispatcher(), new NumericEvalOptions(AngleMode.Radians));
    private readonly RunContext _context = new(new NumericFunctionRegistry(), new UnitRegistry());

    public GraphFunctionCompiler()
    {
        Bridge = new CallableBridge(_evaluator, _context);
    }

    internal CallableBridge Bridge { get; }

    /// <summary>A y = f(x) row.</summary>
    public GraphFunctionParse TryCompile(string? text)
    {
        var (empty, expr, error) = Compile(text, "x");
        return empty ? new(true, false, null, null)
            : expr is null ? new(false, false, null, error)
            : new(false, true, new CompiledFunction(expr, Bridge.BindScalar(expr, "x")), null);
    }

    /// <summary>
    /// Parses a row in the given variables: a leading "y =" (or "z1 =") is dropped, textbook
    /// spellings become linear, and a run of the variables' letters (xy) is their product. A name
    /// other than the variables, or an expression that fails at every probe point, is an error.
    /// </summary>
    internal (bool Empty, IrExpression? Expression, string? Error) Compile(string? text, params string[] variables)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (true, null, null);
        var s = Regex.Replace(text.Trim(), @"^[yz]\d*\s*=", string.Empty);
        if (string.IsNullOrWhiteSpace(s))
            return (true, null, null);
        s = CasNotebookEvaluator.Linear(s);
        var letters = string.Concat(variables);
        s = Regex.Replace(s, $@"\b[{letters}]{{2,}}\b", m => string.Join("*", m.Value.ToCharArray()));
        var parsed = _parser.Parse(s);
        if (!parsed.Success || parsed.Expression is null)
            return (false, null, parsed.ErrorMessage ?? "Could not read the expression.");
        var unknown = Bridge.FreeVariables(parsed.Expression).Where(n => !variables.Contains(n)).ToList();
        if (unknown.Count > 0)
            return (false, null, $"Unknown name: {string.Join(", ", unknown)} (use {string.Join(" and ", variables)})");
        EngineError? failure = null;
        foreach (var probe in Probes)
        {
            var ctx = new ProbeContext(_context, variables, (decimal)probe);
            var result = _evaluator.Evaluate(parsed.Expression, ctx);
            if (result.IsSuccess)
                return (false, parsed.Expression, null);
            failure ??= result.Error;
        }
        return (false, null, ViewModels.Engineer.EngineerValues.Error(failure));
    }

    private sealed class ProbeContext(IEvalContext outer, string[] variables, decimal value) : IEvalContext
    {
        public IFunctionRegistry Functions => outer.Functions;
        public IUnitRegistry Units => outer.Units;
        public Value? ResolveVariable(string name) => variables.Contains(name) ? Value.Decimal(value) : outer.ResolveVariable(name);
    }
}
