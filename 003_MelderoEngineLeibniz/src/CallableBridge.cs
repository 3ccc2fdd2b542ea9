/*
 * Turns an IR expression into plain double delegates that numeric routines can call many times
 * with different inputs. Each delegate converts its doubles to decimal Values and binds them by
 * name in a fresh BoundContext layered over the outer context. It then evaluates with a private
 * ExpressionEvaluator and maps the result back to a double. Inputs that cannot become decimals,
 * evaluation failures and non-numeric results all come back as NaN rather than as exceptions.
 */
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz;

public sealed class CallableBridge
{
    private readonly ExpressionEvaluator _evaluator;
    private readonly IEvalContext _outer;

    /// <summary>
    /// The private evaluator reuses the given evaluator's functions and cancellation token but uses
    /// radian angle mode whatever that evaluator's options were; connector answers are not shared
    /// with it and arrive only through UseResolvedCalls.
    /// </summary>
    public CallableBridge(ExpressionEvaluator evaluator, IEvalContext outer)
    {
        ArgumentNullException.ThrowIfNull(evaluator);
        _outer = outer ?? throw new ArgumentNullException(nameof(outer));
        _evaluator = new ExpressionEvaluator(
            evaluator.Functions,
            new NumericEvalOptions(AngleMode.Radians),
            evaluator.CancellationToken);
    }

    /// <summary>
    /// The previous map that SetResolvedConnectorCalls returns is dropped; passing null turns the
    /// lookup off.
    /// </summary>
    internal void UseResolvedCalls(IReadOnlyDictionary<FunctionCall, Value>? resolved) =>
        _evaluator.SetResolvedConnectorCalls(resolved);

    /// <summary>
    /// Lists the names the outer context cannot resolve, once each, in the order a depth-first,
    /// left-to-right walk first meets them; for example "a*x + x" with only a defined outside gives
    /// ["x"].
    /// </summary>
    public IReadOnlyList<string> FreeVariables(IrExpression callable)
    {
        List<string> names = new();
        HashSet<string> seen = new(StringComparer.Ordinal);
        Collect(callable, names, seen);
        return names;
    }

    /// <summary>
    /// Only variables, unary and binary operators, function-call arguments and bag elements are
    /// walked; any other node kind adds nothing and is not descended into.
    /// </summary>
    private void Collect(IrExpression expr, List<string> names, HashSet<string> seen)
    {
        switch (expr)
        {
            case VariableReference v:
                // seen.Add runs only for unresolved names, so the set removes repeats while the
                // list keeps first-seen order; ordinal comparison keeps "X" and "x" distinct.
                if (_outer.ResolveVariable(v.Name) is null && seen.Add(v.Name))
                {
                    names.Add(v.Name);
                }
                break;
            case UnaryOperator u:
                Collect(u.Operand, names, seen);
                break;
            case BinaryOperator b:
                Collect(b.Left, names, seen);
                Collect(b.Right, names, seen);
                break;
            case FunctionCall c:
                foreach (IrExpression arg in c.Args)
                {
                    Collect(arg, names, seen);
                }

                break;
            case BagLiteral bag:
                foreach (IrExpression element in bag.Elements)
                {
                    IrExpression inner = element is BagNamedElement named ? named.Expression : element;
                    Collect(inner, names, seen);
                }

                break;
        }
    }

    public Func<double, double> BindScalar(IrExpression callable, string variable)
    {
        ArgumentNullException.ThrowIfNull(callable);
        ArgumentNullException.ThrowIfNull(variable);
        // Each call builds its own BoundContext, so calls never see one another's bindings.
        return x =>
        {
            // A non-finite x, or a magnitude beyond the decimal range such as 1e30, yields NaN
            // without evaluating.
            if (!TryPoint(x, out Value point))
            {
                return double.NaN;
            }

            BoundContext ctx = new(_outer);
            ctx.Bind(variable, point);
            return EvalToDouble(callable, ctx);
        };
    }

    public Func<double, double, double> BindOde(IrExpression callable, string timeVar, string stateVar)
    {
        ArgumentNullException.ThrowIfNull(callable);
        return (t, y) =>
        {
            if (!TryPoint(t, out Value tv) || !TryPoint(y, out Value yv))
            {
                return double.NaN;
            }

            BoundContext ctx = new(_outer);
            ctx.Bind(timeVar, tv);
            // Bind overwrites, so if both names are equal the state value wins.
            ctx.Bind(stateVar, yv);
            return EvalToDouble(callable, ctx);
        };
    }

    /// <summary>
    /// x is bound as the first argument and y as the second, the same way BindOde binds time and
    /// state.
    /// </summary>
    public Func<double, double, double> BindSurface(IrExpression callable, string xVar, string yVar)
    {
        return BindOde(callable, xVar, yVar);
    }

    public Func<double[], double> BindMany(IrExpression callable, IReadOnlyList<string> variables)
    {
        ArgumentNullException.ThrowIfNull(callable);
        ArgumentNullException.ThrowIfNull(variables);
        string[] names = variables.ToArray();
        return point =>
        {
            // A null point, or one whose length differs from the names (for example 2 values for
            // ["a","b","c"]), yields NaN.
            if (point is null || point.Length != names.Length)
            {
                return double.NaN;
            }

            BoundContext ctx = new(_outer);
            for (int i = 0; i < names.Length; i++)
            {
                if (!TryPoint(point[i], out Value value))
                {
                    return double.NaN;
                }

                // Names are bound in order, so a repeated name keeps its last value.
                ctx.Bind(names[i], value);
            }

            return EvalToDouble(callable, ctx);
        };
    }

    public Func<double[], double> BindVector(IrExpression callable, string vectorVar)
    {
        ArgumentNullException.ThrowIfNull(callable);
        ArgumentNullException.ThrowIfNull(vectorVar);
        return point =>
        {
            // The whole array becomes one bag Value bound to a single name; one NaN or infinite
            // element makes the result NaN.
            if (!TryToBag(point, out Value bag))
            {
                return double.NaN;
            }

            BoundContext ctx = new(_outer);
            ctx.Bind(vectorVar, bag);
            return EvalToDouble(callable, ctx);
        };
    }

    /// <summary>
    /// x is bound as a scalar and the parameter array as one bag under paramVar.
    /// </summary>
    public Func<double, double[], double> BindModel(IrExpression callable, string xVar, string paramVar)
    {
        ArgumentNullException.ThrowIfNull(callable);
        return (x, parameters) =>
        {
            if (!TryPoint(x, out Value xv) || !TryToBag(parameters, out Value bag))
            {
                return double.NaN;
            }

            BoundContext ctx = new(_outer);
            ctx.Bind(xVar, xv);
            ctx.Bind(paramVar, bag);
            return EvalToDouble(callable, ctx);
        };
    }

    private double EvalToDouble(IrExpression callable, IEvalContext ctx)
    {
        EngineResult<Value> result = _evaluator.Evaluate(callable, ctx);
        return result.IsSuccess ? ToDouble(result.Value) : double.NaN;
    }

    /// <summary>
    /// Only the three numeric kinds convert; any other kind, such as Bool or Text, gives NaN.
    /// </summary>
    private static double ToDouble(Value v) => v.Kind switch
    {
        ValueKind.Decimal => (double)v.AsDecimal,
        ValueKind.BigInteger => (double)v.AsBigInteger,
        ValueKind.Rational => (double)v.AsRational,
        _ => double.NaN,
    };

    private static bool TryPoint(double x, out Value value)
    {
        if (double.IsFinite(x))
        {
            try
            {
                // The explicit cast throws OverflowException beyond about ±7.9e28, which is caught
                // below and reported as false.
                value = Value.Decimal((decimal)x);
                return true;
            }
            catch (OverflowException)
            {
            }
        }

        value = default;
        return false;
    }

    private static bool TryToBag(double[] point, out Value bag)
    {
        var elements = new List<Value>(point.Length);
        foreach (double x in point)
        {
            if (!TryPoint(x, out Value v))
            {
                bag = default;
                return false;
            }

            elements.Add(v);
        }

        bag = Value.Bag(elements);
        return true;
    }

    private sealed class BoundContext : IEvalContext
    {
        private readonly IEvalContext _outer;
        private readonly Dictionary<string, Value> _bound = new(StringComparer.Ordinal);

        public BoundContext(IEvalContext outer) => _outer = outer;

        public IFunctionRegistry Functions => _outer.Functions;
        public IUnitRegistry Units => _outer.Units;

        public void Bind(string name, Value value) => _bound[name] = value;

        /// <summary>
        /// Bound names shadow the outer context and anything else falls through to it, so a
        /// parameter named like an outer variable hides that variable.
        /// </summary>
        public Value? ResolveVariable(string name) =>
            _bound.TryGetValue(name, out Value v) ? v : _outer.ResolveVariable(name);
    }
}
