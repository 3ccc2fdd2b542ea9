/*
 * Evaluates IR expression trees to Values by recursive descent, reporting bad literals, type
 * mismatches and unknown names as EngineResult failures rather than exceptions. Operands and
 * arguments are evaluated left to right, and the first failure is returned at once; IF, AND and OR
 * evaluate only what their outcome needs. IS* predicates run their argument with an
 * error-transparent flag set. Currency calls either take a value from the resolved-call map or
 * throw ConnectorRequiredException, so a caller can supply answers keyed by the same call node
 * through SetResolvedConnectorCalls and evaluate again. Both pieces of state belong to the
 * instance and are seen by every nested Evaluate call.
 */
using System.Globalization;
using System.Numerics;
using Meldero.Engine.Leibniz.DateBagText;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz;

public sealed class ExpressionEvaluator : IExpressionEvaluator
{
    private readonly FunctionDispatcher _functions;
    private readonly NumericEvalOptions _options;
    /// <summary>
    /// Checked at every node and also handed to each function invocation.
    /// </summary>
    private readonly CancellationToken _ct;

    /// <summary>
    /// Ordinal, so only these exact upper-case names called with exactly one argument get predicate
    /// handling.
    /// </summary>
    private static readonly HashSet<string> IsPredicateNames = new(StringComparer.Ordinal)
    {
        "ISERROR",
        "ISERR",
        "ISNA",
        "ISBLANK",
        "ISNUMBER",
        "ISTEXT",
        "ISLOGICAL",
    };

    /// <summary>
    /// Failures with this code count as not-available for ISNA and are excluded from ISERR.
    /// </summary>
    private const string NotAvailableCode = "E7007-KEY-NOT-FOUND";

    public ExpressionEvaluator(
        FunctionDispatcher functions,
        NumericEvalOptions? options = null,
        CancellationToken ct = default)
    {
        _functions = functions ?? throw new ArgumentNullException(nameof(functions));
        _options = options ?? NumericEvalOptions.Default;
        _ct = ct;
    }

    private IReadOnlyDictionary<Ir.FunctionCall, Value>? _resolvedConnectorCalls;
    private bool _errorTransparent;

    /// <summary>
    /// Returns the map it replaces so a caller can restore it after a nested run; with null there
    /// is no lookup, and every connector call then throws.
    /// </summary>
    internal IReadOnlyDictionary<Ir.FunctionCall, Value>? SetResolvedConnectorCalls(
        IReadOnlyDictionary<Ir.FunctionCall, Value>? resolved)
    {
        IReadOnlyDictionary<Ir.FunctionCall, Value>? previous = _resolvedConnectorCalls;
        _resolvedConnectorCalls = resolved;
        return previous;
    }

    internal const string CurrencyConnectorName = "currency.cbi";

    public FunctionDispatcher Functions => _functions;
    internal CancellationToken CancellationToken => _ct;

    public EngineResult<Value> Evaluate(IrExpression expr, IEvalContext ctx)
    {
        ArgumentNullException.ThrowIfNull(expr);
        ArgumentNullException.ThrowIfNull(ctx);
        // Because every child comes back through this method, cancellation is checked once per
        // node visited.
        _ct.ThrowIfCancellationRequested();

        switch (expr)
        {
            case NumberLiteral n:
                return EvaluateNumberLiteral(n);
            case BoolLiteral b:
                return EngineResult<Value>.Ok(Value.Bool(b.Value));
            case TextLiteral t:
                return EngineResult<Value>.Ok(Value.Text(t.Value));
            case BagLiteral bag:
                return EvaluateBagLiteral(bag, ctx);
            case VariableReference v:
                return EvaluateVariable(v, ctx);
            case UnaryOperator u:
                return EvaluateUnary(u, ctx);
            case BinaryOperator b:
                return EvaluateBinary(b, ctx);
            case IfExpression i:
                return EvaluateIf(i.Condition, i.WhenTrue, i.WhenFalse, ctx);
            case FunctionCall c:
                return EvaluateFunctionCall(c, ctx);
            case IndexExpression idx:
                return EvaluateIndex(idx, ctx);
            case DateLiteral dateLit:
                return EvaluateDateLiteral(dateLit);
            // Nodes of any other kind, including a BagNamedElement met outside a bag, fail as
            // malformed.
            default:
                return EngineResult<Value>.Fail(
                    RunnerErrors.Malformed(
                        $"expression kind '{expr.Kind}' is not evaluable by the T14 runner surface"));
        }
    }

    /// <summary>
    /// Int and BigInt literals must parse as integers, and NumberStyles.Integer allows only
    /// surrounding whitespace and a leading sign, so "1.0" typed Int fails.
    /// </summary>
    private static EngineResult<Value> EvaluateNumberLiteral(NumberLiteral n)
    {
        if (n.Type is "Int" or "BigInt")
        {
            return BigInteger.TryParse(n.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out BigInteger big)
                ? EngineResult<Value>.Ok(NumericValues.FromBigInteger(big))
                : Fail(n);
        }

        // "n/d" literals, as CasBridge and the formula parser write them, stay exact.
        if (n.Type is "BigRational")
        {
            try
            {
                return EngineResult<Value>.Ok(Value.Rational(BigRational.Parse(n.Value)));
            }
            catch (Exception e) when (e is FormatException or DivideByZeroException)
            {
                return Fail(n);
            }
        }

        // Other types try decimal first with exponents allowed, so "1.5e3" gives 1500.
        if (decimal.TryParse(n.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal dec))
        {
            return EngineResult<Value>.Ok(Value.Decimal(dec));
        }

        // Integers too large for decimal, such as the 30-digit "100000000000000000000000000000",
        // fall back to BigInteger; text that neither parse accepts fails.
        return BigInteger.TryParse(n.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out BigInteger big2)
            ? EngineResult<Value>.Ok(NumericValues.FromBigInteger(big2))
            : Fail(n);
    }

    private static EngineResult<Value> EvaluateDateLiteral(DateLiteral dateLit)
    {
        if (DateOnly.TryParse(dateLit.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d))
        {
            // The date becomes midnight at offset zero.
            return EngineResult<Value>.Ok(Value.Date(new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)));
        }

        return EngineResult<Value>.Fail(new EngineError(
            "E1004-MALFORMED-LITERAL",
            ErrorSeverity.Error,
            new Dictionary<string, object?> { ["text"] = dateLit.Value, ["type"] = "Date" },
            "leibniz.runner"));
    }

    private EngineResult<Value> EvaluateBagLiteral(BagLiteral bag, IEvalContext ctx)
    {
        List<Value> elements = new(bag.Elements.Count);
        foreach (IrExpression element in bag.Elements)
        {
            // A named element contributes only its expression's value; the name is not passed to
            // Value.Bag.
            IrExpression inner = element is BagNamedElement named ? named.Expression : element;
            EngineResult<Value> result = Evaluate(inner, ctx);
            // The first failing element is returned, and later elements are not evaluated.
            if (!result.IsSuccess)
            {
                return result;
            }

            elements.Add(result.Value);
        }

        return EngineResult<Value>.Ok(Value.Bag(elements));
    }

    private EngineResult<Value> EvaluateIndex(IndexExpression index, IEvalContext ctx)
    {
        EngineResult<Value> recv = Evaluate(index.Receiver, ctx);
        if (!recv.IsSuccess)
        {
            return recv;
        }

        EngineResult<Value> key = Evaluate(index.Index, ctx);
        if (!key.IsSuccess)
        {
            return key;
        }

        Value[] args = { recv.Value, key.Value };
        // A Text key selects by name through BagNamed; any other key kind goes to BagAt.
        return key.Value.Kind == ValueKind.Text
            ? BagOps.BagNamed(args)
            : BagOps.BagAt(args);
    }

    private EngineResult<Value> EvaluateVariable(VariableReference v, IEvalContext ctx)
    {
        // Inside an IS* predicate, a resolver that supports it returns its own outcome for the
        // name, which may be a failure, so the predicate can classify that failure instead of
        // getting a use-before-assignment error.
        if (_errorTransparent && ctx is IErrorTransparentResolver transparent)
        {
            return transparent.ResolveOutcome(v.Name);
        }

        // A null from the context means the name is not assigned.
        return ctx.ResolveVariable(v.Name) is { } value
            ? EngineResult<Value>.Ok(value)
            : EngineResult<Value>.Fail(RunnerErrors.UseBeforeAssignment(v.Name));
    }

    private EngineResult<Value> EvaluateUnary(UnaryOperator u, IEvalContext ctx)
    {
        EngineResult<Value> operand = Evaluate(u.Operand, ctx);
        if (!operand.IsSuccess)
        {
            return operand;
        }

        Value v = operand.Value;
        switch (u.Op)
        {
            case "-":
                return Arithmetic.Negate(v);
            case "+":
                // Unary plus returns the operand unchanged without checking its kind.
                return EngineResult<Value>.Ok(v);
            case "NOT":
                return v.Kind != ValueKind.Bool
                    ? EngineResult<Value>.Fail(RunnerErrors.Domain("NOT", $"operand is a {v.Kind}, not a Bool"))
                    : EngineResult<Value>.Ok(Value.Bool(!v.AsBool));
            default:
                return EngineResult<Value>.Fail(
                    RunnerErrors.Domain("unary " + u.Op, "unsupported unary operator"));
        }
    }

    private EngineResult<Value> EvaluateBinary(BinaryOperator op, IEvalContext ctx)
    {
        string canonical = Arithmetic.CanonicalOp(op.Op);
        // AND and OR are routed away before either operand is evaluated, so the right side can be
        // skipped.
        if (canonical is "AND" or "OR")
        {
            return EvaluateBoolean(canonical, op, ctx);
        }

        EngineResult<Value> left = Evaluate(op.Left, ctx);
        if (!left.IsSuccess)
        {
            return left;
        }

        EngineResult<Value> right = Evaluate(op.Right, ctx);
        return right.IsSuccess ? Arithmetic.Apply(canonical, left.Value, right.Value) : right;
    }

    private EngineResult<Value> EvaluateBoolean(string op, BinaryOperator node, IEvalContext ctx)
    {
        EngineResult<Value> left = Evaluate(node.Left, ctx);
        if (!left.IsSuccess)
        {
            return left;
        }

        if (left.Value.Kind != ValueKind.Bool)
        {
            return EngineResult<Value>.Fail(RunnerErrors.Domain(op, $"left operand is a {left.Value.Kind}, not a Bool"));
        }

        bool leftBool = left.Value.AsBool;
        // A false left side of AND or a true left side of OR decides the result, so the right side
        // is never evaluated and its failures never appear; for example FALSE AND undefinedName
        // gives FALSE.
        if ((op == "AND" && !leftBool) || (op == "OR" && leftBool))
        {
            return EngineResult<Value>.Ok(Value.Bool(leftBool));
        }

        EngineResult<Value> right = Evaluate(node.Right, ctx);
        if (!right.IsSuccess)
        {
            return right;
        }

        // When the left side did not decide, the result is the right side's Bool, so TRUE AND
        // FALSE gives FALSE.
        return right.Value.Kind != ValueKind.Bool
            ? EngineResult<Value>.Fail(RunnerErrors.Domain(op, $"right operand is a {right.Value.Kind}, not a Bool"))
            : EngineResult<Value>.Ok(Value.Bool(right.Value.AsBool));
    }

    private EngineResult<Value> EvaluateFunctionCall(FunctionCall call, IEvalContext ctx)
    {
        // IF and CellIf with exactly three arguments are evaluated lazily; other argument counts
        // fall through to the dispatcher with eager arguments.
        if ((call.Name == "IF" || call.Name == "CellIf") && call.Args.Count == 3)
        {
            return EvaluateIf(call.Args[0], call.Args[1], call.Args[2], ctx);
        }

        if (call.Args.Count == 1 && IsPredicateNames.Contains(call.Name))
        {
            return EvaluateIsPredicate(call.Name, call.Args[0], ctx);
        }

        // Connector calls are recognised before any argument is evaluated, and the request carries
        // the unevaluated IR arguments.
        if (TryBuildConnectorRequest(call, out ConnectorRequest? request))
        {
            if (_resolvedConnectorCalls != null
                && _resolvedConnectorCalls.TryGetValue(call, out Value resolved))
            {
                return EngineResult<Value>.Ok(resolved);
            }

            // With no map, or no entry for this call, evaluation stops by exception rather than by
            // an EngineResult failure.
            throw new ConnectorRequiredException(request!);
        }

        // Callable functions are never evaluated here; only a value already placed in the resolved
        // map for this exact call is used.
        if (_functions.IsCallable(call.Name))
        {
            if (_resolvedConnectorCalls != null
                && _resolvedConnectorCalls.TryGetValue(call, out Value resolvedCallable))
            {
                return EngineResult<Value>.Ok(resolvedCallable);
            }

            return EngineResult<Value>.Fail(
                RunnerErrors.Domain(call.Name, "callable-f function must be driven through the sequence runner's callable bridge"));
        }

        List<Value> args = new(call.Args.Count);
        foreach (IrExpression arg in call.Args)
        {
            EngineResult<Value> result = Evaluate(arg, ctx);
            if (!result.IsSuccess)
            {
                return result;
            }

            args.Add(result.Value);
        }

        // Arguments reach the dispatcher already evaluated, together with this instance's numeric
        // options and token.
        return _functions.TryInvoke(call.Name, args, _options, _ct, out EngineResult<Value> value)
            ? value
            : EngineResult<Value>.Fail(RunnerErrors.UnknownFunction(call.Name));
    }

    private EngineResult<Value> EvaluateIf(IrExpression condition, IrExpression whenTrue, IrExpression whenFalse, IEvalContext ctx)
    {
        EngineResult<Value> cond = Evaluate(condition, ctx);
        if (!cond.IsSuccess)
        {
            return cond;
        }

        // Any non-Bool condition, a number included, is a domain failure; there is no truthiness.
        if (cond.Value.Kind != ValueKind.Bool)
        {
            return EngineResult<Value>.Fail(
                RunnerErrors.Domain("IF", $"condition is a {cond.Value.Kind}, not a Bool"));
        }

        // Only the chosen branch is evaluated, so the other branch may fail without effect.
        return cond.Value.AsBool ? Evaluate(whenTrue, ctx) : Evaluate(whenFalse, ctx);
    }

    private EngineResult<Value> EvaluateIsPredicate(string name, IrExpression argument, IEvalContext ctx)
    {
        // The predicate always produces an Ok Bool, because a failing argument is a verdict and
        // not an error; exceptions such as ConnectorRequiredException still escape.
        EngineResult<Value> result = EvaluateCapturingError(argument, ctx);
        // For example, a failure with NotAvailableCode makes ISERROR and ISNA true and ISERR
        // false.
        bool verdict = name switch
        {
            "ISERROR" => !result.IsSuccess,
            "ISERR" => !result.IsSuccess && result.Error.Code != NotAvailableCode,
            "ISNA" => !result.IsSuccess && result.Error.Code == NotAvailableCode,
            "ISBLANK" => result.IsSuccess && result.Value.Kind == ValueKind.Missing,
            "ISNUMBER" => result.IsSuccess && result.Value.Kind
                is ValueKind.Decimal or ValueKind.BigInteger or ValueKind.Rational,
            "ISTEXT" => result.IsSuccess && result.Value.Kind == ValueKind.Text,
            "ISLOGICAL" => result.IsSuccess && result.Value.Kind == ValueKind.Bool,
            _ => false,
        };

        return EngineResult<Value>.Ok(Value.Bool(verdict));
    }

    /// <summary>
    /// The flag stays set for the whole argument subtree and is restored in finally, so nested
    /// predicates and thrown exceptions leave the outer setting intact.
    /// </summary>
    private EngineResult<Value> EvaluateCapturingError(IrExpression expr, IEvalContext ctx)
    {
        bool previous = _errorTransparent;
        _errorTransparent = true;
        try
        {
            return Evaluate(expr, ctx);
        }
        finally
        {
            _errorTransparent = previous;
        }
    }

    /// <summary>
    /// Only convert with 3 or 4 arguments and exchange_rate with 2 or 3 are connector requests;
    /// other counts fall through to normal dispatch. Both name the same connector function and
    /// differ only in Kind.
    /// </summary>
    private static bool TryBuildConnectorRequest(FunctionCall call, out ConnectorRequest? request)
    {
        switch (call.Name)
        {
            case "convert" when call.Args.Count is 3 or 4:
                request = new ConnectorRequest(CurrencyConnectorName, "convert", call.Args, ConnectorRequestKind.CurrencyConvert);
                return true;
            case "exchange_rate" when call.Args.Count is 2 or 3:
                request = new ConnectorRequest(CurrencyConnectorName, "convert", call.Args, ConnectorRequestKind.CurrencyExchangeRate);
                return true;
        }

        request = null;
        return false;
    }

    /// <summary>
    /// Shared failure for number literals, recording the raw text and the declared type.
    /// </summary>
    private static EngineResult<Value> Fail(NumberLiteral n) =>
        EngineResult<Value>.Fail(new EngineError(
            "E1004-MALFORMED-LITERAL",
            ErrorSeverity.Error,
            new Dictionary<string, object?> { ["text"] = n.Value, ["type"] = n.Type },
            "leibniz.runner"));
}
