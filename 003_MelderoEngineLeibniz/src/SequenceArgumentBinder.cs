using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Engine.Leibniz;

/// <summary>
/// Binds a call's evaluated positional arguments to a sequence's declared parameters — the
/// same name-and-default shape every user-defined function uses (api spec §3.3, §3.4).
/// </summary>
internal static class SequenceArgumentBinder
{
    /// <remarks>
    /// Fails with <c>E3006-DOMAIN-ERROR</c> when <paramref name="args"/> has more entries than
    /// <paramref name="parameters"/> has, or when a parameter is left without both an argument
    /// and a default. Each bound value is set on <paramref name="ctx"/> under
    /// the parameter's own name.
    /// </remarks>
    public static EngineResult<Value> Bind(
        string sequenceName,
        IReadOnlyList<SequenceParameter> parameters,
        IReadOnlyList<Value> args,
        SequenceCallContext ctx,
        ExpressionEvaluator evaluator)
    {
        // sequenceName is not checked; it is only used as text in error details.
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(evaluator);

        // Too many arguments fail before any parameter is bound, so the context is left untouched.
        if (args.Count > parameters.Count)
        {
            return EngineResult<Value>.Fail(
                SequenceErrors.Arity(sequenceName, $"expected at most {parameters.Count} argument(s) but got {args.Count}"));
        }

        for (var i = 0; i < parameters.Count; i++)
        {
            var param = parameters[i];
            if (i < args.Count)
            {
                // Positional: argument i always binds to parameter i, replacing any value already
                // under that name.
                ctx.SetVariable(param.Name, args[i]);
                continue;
            }

            // A required parameter after a defaulted one still fails when its argument is omitted.
            if (param.Default is null)
            {
                // The range text reads required..total, e.g. "got 1 of 2..3" for parameters (a, b,
                // c=0) called with one argument.
                return EngineResult<Value>.Fail(SequenceErrors.Arity(sequenceName,
                    $"missing required argument for parameter '{param.Name}' (got {args.Count} of {RequiredCount(parameters)}..{parameters.Count})"));
            }

            // A default is itself just an expression, evaluated in the callee's own context so
            // earlier-bound parameters and any callable function resolve.
            var evaluatedDefault = evaluator.Evaluate(param.Default, ctx);
            // Stops at the first failing default; earlier parameters stay bound in the context.
            if (!evaluatedDefault.IsSuccess)
            {
                return evaluatedDefault;
            }

            ctx.SetVariable(param.Name, evaluatedDefault.Value!);
        }

        // Only success matters here; the call's own value comes from the sequence run.
        return EngineResult<Value>.Ok(Value.Decimal(0m));
    }

    private static int RequiredCount(IReadOnlyList<SequenceParameter> parameters)
    {
        var required = 0;
        foreach (var p in parameters)
        {
            if (p.Default is null) required++;
        }

        return required;
    }
}
