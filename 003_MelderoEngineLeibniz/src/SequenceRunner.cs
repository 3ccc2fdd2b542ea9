/*
 * Runs a parsed catena sequence statement by statement and turns its control flow, assignments,
 * printing, API calls and currency conversions into a RunOutcome. RunAsync creates one RunState
 * per run. That state holds the context, the cancellation token, one shared synchronous
 * ExpressionEvaluator and the last computed value. RunBlockAsync walks each body, notifies the
 * debugger before every statement and passes Flow signals (break, continue, return, abort) outward
 * until a loop or RunAsync consumes them. Every expression goes through EvaluateAsync: it first
 * resolves convert, exchange_rate and callable-function calls asynchronously into a map, then
 * installs that map on the evaluator for the synchronous pass. Runner faults travel as
 * RunFaultException and become a Faulted outcome at the top.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Numerics;
using Meldero.Engine.Connectors.Registry;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Operators;

namespace Meldero.Engine.Leibniz;

/// <summary>
/// Populated catena execution control. Runs a
/// <see cref="CatenaSequenceFile"/> natively: control-flow opcodes (<c>LOOP</c>,
/// <c>IF</c>/<c>ELSE</c>, <c>REPEAT</c>/<c>UNTIL</c>), the convert/exchange-rate
/// operators through the injected connectors, <c>CALL</c> dispatched through the
/// function layer, the shared-state end-to-end data flow, and debugger step
/// notification. Every expression is evaluated natively via the
/// <see cref="ExpressionEvaluator"/> over the run context, and callable user
/// functions get a callable bridge over that evaluator.
/// </summary>
/// <remarks>
/// <list type="number">
/// <item>Before executing each statement the runner calls
///   <see cref="IDebugStepController.NotifyStepAsync"/> when the run context
///   supplies a controller; a run without a controller continues to the end
///   without pausing.</item>
/// <item>Statements execute strictly sequentially, so program state only ever
///   changes *between* statements; execution continues from the statement after
///   the step boundary.</item>
/// <item><b>Abort cancels the catena</b> and yields
///   <see cref="RunStatus.Cancelled"/> with the runner's cancelled error (the same
///   outcome as an OperationCanceled run).</item>
/// </list>
/// </remarks>
public sealed class SequenceRunner : ISequenceRunner
{
    /// <inheritdoc />
    public async Task<RunOutcome> RunAsync(IrDocument doc, IRunContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(ctx);

        // Any other IrDocument kind is rejected as a Faulted outcome rather than an exception, so
        // callers always get a RunOutcome for a wrong document type.
        if (doc is not CatenaSequenceFile file)
        {
            return Faulted(RunnerErrors.Malformed("the runner runs a catena-sequence document, not a manifest"));
        }

        // One RunState, and so one evaluator and one LastValue, serves the whole run, including
        // nested blocks and CALLs.
        var state = new RunState(ctx, ct);
        try
        {
            var flow = await RunBlockAsync(file.Sequence.Body, state).ConfigureAwait(false);
            // A Break or Continue that escapes the top-level body is not a loop signal here; it
            // falls into the default arm and the run completes with the last value.
            var outcome = flow.Kind switch
            {
                FlowKind.Return => new RunOutcome(RunStatus.Completed, flow.Value, null, Returned: true),
                FlowKind.Abort => new RunOutcome(RunStatus.Cancelled, null, RunnerErrors.CancelledError(), Returned: false),
                _ => new RunOutcome(RunStatus.Completed, state.LastValue, null, Returned: false),
            };
            return outcome;
        }
        catch (OperationCanceledException)
        {
            // Both a cancelled token and a debugger Abort end as Cancelled with the same error.
            // Only this exception and RunFaultException are caught; any other exception leaves
            // RunAsync.
            return new RunOutcome(RunStatus.Cancelled, null, RunnerErrors.CancelledError(), Returned: false);
        }
        catch (RunFaultException fault)
        {
            return Faulted(fault.Error);
        }
    }

    /// <summary>Executes a statement block; propagates control-flow signals (break/continue/return/abort) outward.</summary>
    private static async Task<Flow> RunBlockAsync(IReadOnlyList<IrStatement> body, RunState state)
    {
        foreach (var statement in body)
        {
            // Cancellation is checked before the debugger is notified, so a cancelled run never
            // reports a step it will not execute.
            state.Ct.ThrowIfCancellationRequested();

            var decision = await RaiseStepAsync(statement, state).ConfigureAwait(false);
            // An Abort returns before the statement runs, so the statement shown at the pause has
            // no effect. Any other decision lets it execute.
            if (decision == DebugStepDecision.Abort)
            {
                return Flow.Abort();
            }

            var flow = await RunStatementAsync(statement, state).ConfigureAwait(false);
            if (flow.Kind != FlowKind.Normal)
            {
                return flow;
            }
        }

        return Flow.Normal();
    }

    private static async Task<DebugStepDecision> RaiseStepAsync(IrStatement statement, RunState state)
    {
        var controller = state.Context.Debugger;
        // Without a controller the step is treated as StepOver, which RunBlockAsync does not
        // distinguish from any other non-Abort decision.
        return controller is null
            ? DebugStepDecision.StepOver
            : await controller.NotifyStepAsync(statement, state.Ct).ConfigureAwait(false);
    }

    private static async Task<Flow> RunStatementAsync(IrStatement statement, RunState state)
    {
        switch (statement)
        {
            case ExpressionStatement s:
            {
                // Expression, Display and Out statements behave alike: evaluate, remember the
                // value as the program value and write it to the tape labelled by the statement's
                // annotation.
                var value = await EvaluateAsync(s.Expression, state, statement).ConfigureAwait(false);
                state.LastValue = value;
                state.Context.EmitTape(value, statement.Annotation?.Text);
                return Flow.Normal();
            }

            case AssignmentStatement s:
            {
                var value = await EvaluateAsync(s.Expression, state, statement).ConfigureAwait(false);
                Value written;

                // A plain assignment stores the value as is. An indexed one rebuilds the whole bag
                // and stores the new bag under the same name.
                if (s.TargetIndex is null)
                {
                    state.Context.SetVariable(s.Target.Name, value);
                    written = value;
                }
                else
                {
                    // X(n) writes X's n-th element (or its named entry): X must
                    // resolve to a Bag; the replace preserves length and provenance.
                    var index = await EvaluateAsync(s.TargetIndex, state, statement).ConfigureAwait(false);
                    // The index is evaluated after the right-hand side, so a side effect in the
                    // value expression is visible to the index expression.
                    written = WriteBagElement(s.Target.Name, index, value, state);
                    state.Context.SetVariable(s.Target.Name, written);
                }

                // For an indexed write, LastValue and the tape receive the whole rebuilt bag, not
                // just the element written.
                state.LastValue = written;
                state.Context.EmitTape(written, s.Target.Name);
                return Flow.Normal();
            }

            case DisplayStatement s:
            {
                var value = await EvaluateAsync(s.Expression, state, statement).ConfigureAwait(false);
                state.LastValue = value;
                state.Context.EmitTape(value, statement.Annotation?.Text);
                return Flow.Normal();
            }

            case PrintStatement s:
            {
                var value = await EvaluateAsync(s.Expression, state, statement).ConfigureAwait(false);
                state.LastValue = value;
                state.Context.EmitTape(value, statement.Annotation?.Text);
                // PRINT also goes to the receipt printer (print.escpos) when the host wired connectors.
                if (state.Context.Connectors is not null && state.Context.ConnectorContext is not null)
                {
                    // Text is printed raw; every other kind is printed in its described form,
                    // followed by a newline and encoded as UTF-8.
                    var text = value.Kind == ValueKind.Text ? value.AsText : NumericValues.Describe(value);
                    var printed = await new EscPosPrintOperator(state.Context.Connectors, state.Context.ConnectorContext)
                        .PrintAsync(System.Text.Encoding.UTF8.GetBytes(text + "\n")).ConfigureAwait(false);
                    // The tape entry has already been emitted by this point, so a failed print
                    // still leaves the value on the tape before the run faults.
                    if (!printed.IsSuccess)
                    {
                        throw new RunFaultException(printed.Error!);
                    }
                }

                return Flow.Normal();
            }

            case OutStatement s:
            {
                var value = await EvaluateAsync(s.Expression, state, statement).ConfigureAwait(false);
                state.LastValue = value;
                state.Context.EmitTape(value, statement.Annotation?.Text);
                return Flow.Normal();
            }

            case ReturnStatement r:
            {
                // A bare RETURN returns the current program value; before any statement has
                // produced a value that is the initial Decimal 0.
                if (r.Expression is null)
                {
                    return Flow.Return(state.LastValue);
                }

                var value = await EvaluateAsync(r.Expression, state, statement).ConfigureAwait(false);
                state.LastValue = value;
                return Flow.Return(value);
            }

            case CallStatement c:
                return await RunCallAsync(c, state).ConfigureAwait(false);

            case ApiCallStatement a:
                return await RunApiCallAsync(a, state).ConfigureAwait(false);

            case IfStatement i:
                return await RunIfAsync(i, state).ConfigureAwait(false);

            case LoopStatement l:
                return await RunLoopAsync(l, state).ConfigureAwait(false);

            case RepeatStatement r:
                return await RunRepeatAsync(r, state).ConfigureAwait(false);

            // Break and Continue only produce signals here; RunLoopAsync and RunRepeatAsync
            // interpret them, and an If simply passes them on.
            case BreakStatement:
                return Flow.Break();

            case ContinueStatement:
                return Flow.Continue();

            case CommentStatement:
                return Flow.Normal();

            default:
                // Unknown statement kinds fault the whole run rather than being skipped.
                throw new RunFaultException(RunnerErrors.Malformed(
                    $"statement kind '{statement.Kind}' is not handled by the T14 runner surface"));
        }
    }

    private static async Task<Flow> RunApiCallAsync(ApiCallStatement statement, RunState state)
    {
        // As with convert, the connectors and their context are required before any argument is evaluated.
        if (state.Context.Connectors is null || state.Context.ConnectorContext is null)
        {
            throw new RunFaultException(new EngineError(
                "E5001-CONNECTOR-NOT-REGISTERED",
                ErrorSeverity.Error,
                new Dictionary<string, object?> { ["connector"] = statement.Connector },
                "leibniz.runner"));
        }

        var args = new List<ConnectorValue>();
        // A null argument list behaves as an empty one. Arguments are evaluated left to right, and
        // each one is converted before the next is evaluated.
        foreach (var arg in statement.Args ?? [])
        {
            var value = await EvaluateAsync(arg, state, statement).ConfigureAwait(false);
            // Only Text, Bool and values that NumericValues can turn into a decimal can cross to a
            // connector; a Bag, Date or other kind faults at that argument.
            args.Add(value.Kind switch
            {
                ValueKind.Text => ConnectorValue.Text(value.AsText),
                ValueKind.Bool => ConnectorValue.Bool(value.AsBool),
                _ when NumericValues.TryToDecimal(value, out var number) => ConnectorValue.Decimal(number),
                _ => throw new RunFaultException(RunnerErrors.Domain("API argument", $"expected a number, text or bool, got a {value.Kind}")),
            });
        }

        var outcome = await new ApiCallOperator(state.Context.Connectors, state.Context.ConnectorContext)
            .CallAsync(statement.Connector, statement.Function, args).ConfigureAwait(false);
        if (!outcome.IsSuccess)
        {
            throw new RunFaultException(outcome.Error!);
        }

        // The connector's answer is mapped back before it is stored, so a nested bag answer
        // becomes a nested Value bag.
        var result = FromConnectorValue(outcome.Value!);
        if (statement.Target is not null)
        {
            state.Context.SetVariable(statement.Target.Name, result);
        }

        state.LastValue = result;
        // The tape label prefers the assignment target and falls back to the annotation text.
        state.Context.EmitTape(result, statement.Target?.Name ?? statement.Annotation?.Text);
        return Flow.Normal();
    }

    /// <summary>
    /// Decimal, Bool and Bag map one to one, with bags mapped element by element. Every other
    /// connector kind is read as text.
    /// </summary>
    private static Value FromConnectorValue(ConnectorValue answer) => answer.Kind switch
    {
        ConnectorValueKind.Decimal => Value.Decimal(answer.AsDecimal()),
        ConnectorValueKind.Bool => Value.Bool(answer.AsBool()),
        ConnectorValueKind.Bag => Value.Bag(answer.AsBag().Select(FromConnectorValue).ToList()),
        _ => Value.Text(answer.AsText()),
    };

    private static Value WriteBagElement(string targetName, Value index, Value value, RunState state)
    {
        var current = state.Context.ResolveVariable(targetName);
        // A name that resolves to nothing faults as use-before-assignment, so an indexed write
        // cannot create a new bag.
        if (current is not Value naturalBag)
        {
            throw new RunFaultException(RunnerErrors.UseBeforeAssignment(targetName));
        }

        if (naturalBag.Kind != ValueKind.Bag)
        {
            throw new RunFaultException(RunnerErrors.Domain(targetName,
                $"indexed assignment requires a Bag target, but the variable holds a {naturalBag.Kind}"));
        }

        var items = naturalBag.AsBag;

        // Both checks are needed: a Decimal or BigInteger kind that still fails TryToInteger
        // falls through to the integer fault below rather than to the Text or generic branch.
        if (index.Kind is ValueKind.Decimal or ValueKind.BigInteger
            && NumericValues.TryToInteger(index, out var position))
        {
            if (position < 1 || position > items.Count)
            {
                // The reported position is clamped into int range for the error, so an index of
                // 10^12 is reported as int.MaxValue alongside the bag's count.
                throw new RunFaultException(RunnerErrors.IndexRange(
                    position < int.MinValue ? int.MinValue
                        : position > int.MaxValue ? int.MaxValue : (int)position, items.Count));
            }

            // The bag is copied into a new array and only the copy is changed, so the bag object
            // read from the variable is left as it was.
            var replaced = new Value[items.Count];
            for (var i = 0; i < items.Count; i++)
            {
                replaced[i] = items[i];
            }

            replaced[(int)position - 1] = value;
            var provenance = naturalBag.Provenance;
            return Value.Bag(replaced, provenance);
        }

        // Reaching here with a numeric kind means the number was not integral, for example 2.5,
        // which gets its own message.
        if (index.Kind is ValueKind.Decimal or ValueKind.BigInteger)
        {
            throw new RunFaultException(RunnerErrors.Domain(targetName, "a positional bag-element index must be an integer"));
        }

        // A Text index treats the bag as a list of [name, value] pairs. Only the first two-element
        // item whose first element equals the key exactly (ordinal, case-sensitive) is replaced.
        if (index.Kind == ValueKind.Text)
        {
            var key = index.AsText;
            var replaced = new Value[items.Count];
            var found = false;
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (!found && item.Kind == ValueKind.Bag && item.AsBag.Count == 2
                    && item.AsBag[0].Kind == ValueKind.Text
                    && item.AsBag[0].AsText == key)
                {
                    // The replaced pair keeps its name element but gets no provenance of its own;
                    // the outer bag keeps the original provenance.
                    replaced[i] = Value.Bag([item.AsBag[0], value], null);
                    found = true;
                }
                else
                {
                    replaced[i] = item;
                }
            }

            if (!found)
            {
                throw new RunFaultException(RunnerErrors.KeyMissing(key));
            }

            return Value.Bag(replaced, naturalBag.Provenance);
        }

        // Any other index kind, such as Bool or Bag, faults here.
        throw new RunFaultException(RunnerErrors.Domain(targetName,
            $"a bag-element index must be an integer position or a Text name, got a {index.Kind}"));
    }

    private static async Task<Flow> RunCallAsync(CallStatement c, RunState state)
    {
        // A CALL evaluates the named sequence as a function call with the
        // statement's arguments.
        if (string.IsNullOrWhiteSpace(c.SequenceName))
        {
            throw new RunFaultException(RunnerErrors.Malformed("a CALL statement has no sequence name"));
        }

        // The CALL is rewritten as a FunctionCall node and evaluated like any expression, so
        // callable detection and special-call resolution apply to it as well. The argument list is
        // copied into a new list.
        var call = new FunctionCall
        {
            Name = c.SequenceName,
            Args = c.Args is null ? [] : [.. c.Args],
        };

        var value = await EvaluateAsync(call, state, c).ConfigureAwait(false);

        // With a target, the result is also stored in that variable and the tape label is the
        // target name; otherwise the annotation text is used.
        if (c.Target is not null)
        {
            state.Context.SetVariable(c.Target.Name, value);
            state.LastValue = value;
            state.Context.EmitTape(value, c.Target.Name);
        }
        else
        {
            state.LastValue = value;
            state.Context.EmitTape(value, c.Annotation?.Text);
        }

        return Flow.Normal();
    }

    private static async Task<Flow> RunIfAsync(IfStatement iff, RunState state)
    {
        var condition = await EvaluateConditionAsync(iff.Condition, state, iff).ConfigureAwait(false);
        if (condition)
        {
            // Break, Continue and Return from either branch are returned unchanged, so they reach
            // the enclosing loop or the top level.
            return await RunBlockAsync(iff.ThenBody, state).ConfigureAwait(false);
        }

        return iff.OtherwiseBody is null
            ? Flow.Normal()
            : await RunBlockAsync(iff.OtherwiseBody, state).ConfigureAwait(false);
    }

    private static async Task<Flow> RunLoopAsync(LoopStatement loop, RunState state)
    {
        var countValue = await EvaluateAsync(loop.Count, state, loop).ConfigureAwait(false);
        // Counts that do not convert to an integer, such as 2.5 or text, and negative counts
        // fault. A count of 0 runs the body zero times.
        if (!NumericValues.TryToInteger(countValue, out var countInteger) || countInteger < 0)
        {
            throw new RunFaultException(RunnerErrors.Domain("LOOP", "the loop count must be a non-negative integer"));
        }

        var count = (long)countInteger;

        // A Continue from the body lands in neither case below and simply moves on to the next
        // iteration.
        for (var index = 0L; index < count; index++)
        {
            state.Ct.ThrowIfCancellationRequested();

            var flow = await RunBlockAsync(loop.Body, state).ConfigureAwait(false);
            switch (flow.Kind)
            {
                // Break ends only this loop; the enclosing block carries on normally.
                case FlowKind.Break:
                    return Flow.Normal();
                case FlowKind.Return:
                case FlowKind.Abort:
                    return flow;
            }
        }

        return Flow.Normal();
    }

    private static async Task<Flow> RunRepeatAsync(RepeatStatement repeat, RunState state)
    {
        while (true)
        {
            state.Ct.ThrowIfCancellationRequested();

            var condition = await EvaluateConditionAsync(repeat.Condition, state, repeat).ConfigureAwait(false);
            // With Until set, the loop stops once the condition is true; otherwise it runs while
            // the condition is true. The test comes before the body, so the body can run zero
            // times. Example: REPEAT UNTIL x > 3 with x = 5 never runs the body.
            var stop = repeat.Until ? condition : !condition;
            if (stop)
            {
                return Flow.Normal();
            }

            var flow = await RunBlockAsync(repeat.Body, state).ConfigureAwait(false);
            switch (flow.Kind)
            {
                case FlowKind.Break:
                    return Flow.Normal();
                case FlowKind.Return:
                case FlowKind.Abort:
                    return flow;
            }
        }
    }

    private static async Task<bool> EvaluateConditionAsync(IrExpression condition, RunState state, IrStatement origin)
    {
        var value = await EvaluateAsync(condition, state, origin).ConfigureAwait(false);
        // A condition must already be Bool; numbers or text are not treated as truthy.
        if (value.Kind != ValueKind.Bool)
        {
            throw new RunFaultException(RunnerErrors.Domain("condition",
                $"a condition must be a Bool, got a {value.Kind}"));
        }

        return value.AsBool;
    }

    private static async Task<Value> EvaluateAsync(IrExpression expr, RunState state, IrStatement origin)
    {
        // Swap in this evaluation's resolved calls (connector +
        // callable) so the synchronous evaluator binds without a sync-over-async
        // bridge, and always restore the previous map (the evaluator is shared
        // and re-entrant, so a nested CALL's own evaluation must not see stale
        // data and a faulted run must not bleed its map).
        var resolved = await ResolveSpecialCallsAsync(expr, state).ConfigureAwait(false);
        // The previous map is kept so it can be reinstated even when evaluation faults; a nested
        // evaluation therefore cannot leave its map behind for the outer one.
        var previous = state.Evaluator.SetResolvedConnectorCalls(resolved);
        try
        {
            var outcome = state.Evaluator.Evaluate(expr, state.Context);
            if (!outcome.IsSuccess)
            {
                // An evaluator error is turned into a run fault with the evaluator's own error, so
                // RunAsync reports it as Faulted.
                throw new RunFaultException(outcome.Error!);
            }

            return outcome.Value;
        }
        finally
        {
            state.Evaluator.SetResolvedConnectorCalls(previous);
        }
    }

    /// <summary>
    /// Builds the connector call map together with the user-level callable
    /// functions this evaluation resolves along the way. Nested expression
    /// trees are walked so a callable or connector call buried in an enclosing
    /// expression still binds.
    /// </summary>
    private static async Task<IReadOnlyDictionary<FunctionCall, Value>?> ResolveSpecialCallsAsync(IrExpression expr, RunState state)
    {
        var calls = new List<FunctionCall>();
        // Calls are collected in post-order, arguments before the call itself. Inner calls are
        // therefore resolved first and are already in the map when an outer call evaluates its
        // arguments.
        CollectSpecialCalls(expr, state, calls);
        if (calls.Count == 0)
        {
            // Null means no special calls, and that null is what gets installed on the evaluator
            // for this evaluation.
            return null;
        }

        // Keys use reference equality, so two textually identical calls at different places in the
        // tree are resolved separately. Example: in convert(convert(10,"EUR","USD"),"USD","GBP")
        // the inner node is resolved first, then the outer node reads its amount from the map.
        var map = new Dictionary<FunctionCall, Value>(ReferenceEqualityComparer.Instance);
        foreach (var call in calls)
        {
            // The growing map is passed in, so each call can see the results of the calls
            // collected before it.
            map[call] = await ResolveSpecialCallAsync(call, state, map).ConfigureAwait(false);
        }

        return map;
    }

    private static void CollectSpecialCalls(IrExpression expr, RunState state, List<FunctionCall> calls)
    {
        switch (expr)
        {
            case FunctionCall call:
                foreach (var arg in call.Args)
                {
                    CollectSpecialCalls(arg, state, calls);
                }

                // A call is special if it matches a connector signature or the function layer
                // reports its name as callable. Its arguments have already been walked either way.
                if (IsConnectorCall(call) || state.Evaluator.Functions.IsCallable(call.Name))
                {
                    calls.Add(call);
                }

                break;
            case UnaryOperator unary:
                CollectSpecialCalls(unary.Operand, state, calls);
                break;
            case BinaryOperator binary:
                CollectSpecialCalls(binary.Left, state, calls);
                CollectSpecialCalls(binary.Right, state, calls);
                break;
            // Named bag elements are walked through their value expression. Expression kinds not
            // listed here are not descended into, so calls inside them are not collected.
            case BagLiteral bag:
                foreach (var element in bag.Elements)
                {
                    CollectSpecialCalls(element is BagNamedElement named ? named.Expression : element, state, calls);
                }

                break;
        }
    }

    /// <summary>
    /// Resolves one special call (a connector or a callable): connector
    /// calls resolve directly against the injected connector; a callable call
    /// passes its first argument as an expression closure and applies it via the
    /// callable's generic bridge, against any values already resolved in this
    /// evaluation's map (a callable closure may carry a nested convert).
    /// </summary>
    private static Task<Value> ResolveSpecialCallAsync(FunctionCall call, RunState state,
        IReadOnlyDictionary<FunctionCall, Value> resolvedSoFar)
    {
        return IsConnectorCall(call)
            ? ResolveConnectorCallAsync(call, state, resolvedSoFar)
            : ResolveCallableCallAsync(call, state, resolvedSoFar);
    }

    private static bool IsConnectorCall(FunctionCall call)
    {
        // Only these arities count as connector calls: convert(amount, from, to[, asOf]) and
        // exchange_rate(from, to[, asOf]). Other arities are left to the callable check and the
        // evaluator.
        return (call.Name == "convert" && call.Args.Count is 3 or 4)
            || (call.Name == "exchange_rate" && call.Args.Count is 2 or 3);
    }

    private static async Task<Value> ResolveConnectorCallAsync(FunctionCall call, RunState state,
        IReadOnlyDictionary<FunctionCall, Value> resolvedSoFar)
    {
        // A missing connector setup faults before any argument is read, with currency.cbi named as
        // the connector.
        if (state.Context.Connectors is null || state.Context.ConnectorContext is null)
        {
            throw new RunFaultException(new EngineError(
                "E5001-CONNECTOR-NOT-REGISTERED",
                ErrorSeverity.Error,
                new Dictionary<string, object?> { ["connector"] = "currency.cbi" },
                "leibniz.runner"));
        }

        var currency = new CurrencyConvertOperator(state.Context.Connectors, state.Context.ConnectorContext);

        var isConvert = call.Name == "convert";
        // exchange_rate fixes the amount at 1, so its arguments start one position earlier than
        // convert's.
        var amount = isConvert ? ReadDecimalArg(call.Args[0], state, resolvedSoFar, "convert amount") : 1m;
        var fromCode = isConvert
            ? ReadCurrencyArg(call.Args[1], state, resolvedSoFar, "convert from-currency")
            : ReadCurrencyArg(call.Args[0], state, resolvedSoFar, "exchange_rate from-currency");
        var toCode = isConvert
            ? ReadCurrencyArg(call.Args[2], state, resolvedSoFar, "convert to-currency")
            : ReadCurrencyArg(call.Args[1], state, resolvedSoFar, "exchange_rate to-currency");
        var asOf = isConvert
            ? (call.Args.Count == 4 ? (DateTimeOffset?)ReadAsOfArg(call.Args[3], state, resolvedSoFar, "convert as-of date") : null)
            : (call.Args.Count == 3 ? (DateTimeOffset?)ReadAsOfArg(call.Args[2], state, resolvedSoFar, "exchange_rate as-of date") : null);

        var outcome = await currency.GetRateAsync(fromCode, amount, toCode, asOf).ConfigureAwait(false);
        if (!outcome.IsSuccess)
        {
            throw new RunFaultException(outcome.Error!);
        }

        // convert multiplies the amount by the rate and keeps the rate's provenance; for example
        // 100 at rate 1.1 gives 110. exchange_rate returns the rate value itself.
        var value = isConvert
            ? Value.Decimal(amount * outcome.Rate, outcome.RateValue.Provenance)
            : outcome.RateValue;

        // A rate warning rides the results tape, keyed by its code.
        if (outcome.Warning is not null)
        {
            // This warning entry is written during resolution, before the statement's own tape
            // entry.
            state.Context.EmitTape(value, outcome.Warning.Code);
        }

        return value;
    }

    private static decimal ReadDecimalArg(IrExpression arg, RunState state,
        IReadOnlyDictionary<FunctionCall, Value> resolvedSoFar, string what)
    {
        var value = EvaluateArg(arg, state, resolvedSoFar);
        // Any value NumericValues accepts as a decimal is allowed; every other kind faults with
        // the given argument description.
        if (NumericValues.TryToDecimal(value, out var decimalValue))
        {
            return decimalValue;
        }

        throw new RunFaultException(RunnerErrors.Domain(what, $"expected a numeric value, got a {value.Kind}"));
    }

    private static string ReadCurrencyArg(IrExpression arg, RunState state,
        IReadOnlyDictionary<FunctionCall, Value> resolvedSoFar, string what)
    {
        var value = EvaluateArg(arg, state, resolvedSoFar);
        // Only the kind is checked here; the text itself is passed to the connector unchanged.
        return value.Kind == ValueKind.Text
            ? value.AsText
            : throw new RunFaultException(RunnerErrors.Domain(what, "currency must be an ISO 4217 Text code"));
    }

    private static DateTimeOffset ReadAsOfArg(IrExpression arg, RunState state,
        IReadOnlyDictionary<FunctionCall, Value> resolvedSoFar, string what)
    {
        var value = EvaluateArg(arg, state, resolvedSoFar);
        // A Date value is required; text that looks like a date is not accepted.
        return value.Kind == ValueKind.Date
            ? value.AsDate
            : throw new RunFaultException(RunnerErrors.Domain(what,
                $"the as-of argument must be a date, got a {value.Kind}"));
    }

    private static Value EvaluateArg(IrExpression arg, RunState state,
        IReadOnlyDictionary<FunctionCall, Value> resolvedSoFar)
    {
        // Arguments are evaluated synchronously against the calls resolved so far, so an argument
        // can use an inner convert that was already resolved. The previous map is restored
        // afterwards.
        var previous = state.Evaluator.SetResolvedConnectorCalls(resolvedSoFar);
        try
        {
            return state.Evaluator.Evaluate(arg, state.Context) switch
            {
                { IsSuccess: true } ok => ok.Value,
                var err => throw new RunFaultException(err.Error!),
            };
        }
        finally
        {
            state.Evaluator.SetResolvedConnectorCalls(previous);
        }
    }

    private static async Task<Value> ResolveCallableCallAsync(FunctionCall call, RunState state,
        IReadOnlyDictionary<FunctionCall, Value> resolvedSoFar)
    {
        // The first argument is the function expression. Without it there is nothing to apply, so
        // the call faults before anything is evaluated.
        if (call.Args.Count == 0)
        {
            throw new RunFaultException(RunnerErrors.Domain(call.Name, "a callable function needs a callable first argument"));
        }

        // The first argument stays an unevaluated expression; only the remaining arguments are
        // evaluated now, in order.
        var functionExpression = call.Args[0];
        var parameters = new List<Value>(call.Args.Count - 1);
        for (var i = 1; i < call.Args.Count; i++)
        {
            parameters.Add(EvaluateArg(call.Args[i], state, resolvedSoFar));
        }

        var bridge = new CallableBridge(state.Evaluator, state.Context);
        // The bridge runs the closure on its own evaluator, so the calls resolved so far are handed
        // to it; a nested convert or exchange_rate inside the closure then binds.
        bridge.UseResolvedCalls(resolvedSoFar);
        // If the context supplies no dispatcher, the inline dispatcher is used.
        var dispatcher = state.Context.Dispatcher ?? InlineEngineDispatcher.Instance;
        // A false result means the numerical-methods layer has no callable by this name, which is
        // reported as an unknown function.
        if (!state.Evaluator.Functions.NumericalMethods.TryInvokeCallable(call.Name, bridge, functionExpression,
                parameters, dispatcher, state.Ct, out var invocation))
        {
            throw new RunFaultException(RunnerErrors.UnknownFunction(call.Name));
        }

        // The invocation is awaited here, so its result is ready before the synchronous evaluation
        // that reads it from the map.
        var outcome = await invocation.ConfigureAwait(false);
        if (!outcome.IsSuccess)
        {
            throw new RunFaultException(outcome.Error!);
        }

        return outcome.Value;
    }

    private static RunOutcome Faulted(EngineError error)
    {
        return new RunOutcome(RunStatus.Faulted, null, error, Returned: false);
    }

    /// <summary>Mutable per-run state: the program value plus cancellation and the synchronous evaluator.</summary>
    private sealed class RunState
    {
        /// <summary>
        /// The function dispatcher is built from the context's custom functions when there are any,
        /// and the evaluator shares the run's cancellation token.
        /// </summary>
        public RunState(IRunContext context, CancellationToken ct)
        {
            Context = context;
            Ct = ct;
            var sources = context.CustomFunctions;
            var functions = sources.Count == 0 ? new FunctionDispatcher() : new FunctionDispatcher(sources);
            Evaluator = new ExpressionEvaluator(functions, NumericEvalOptions.Default, ct);
        }

        public IRunContext Context { get; }

        public CancellationToken Ct { get; }

        public ExpressionEvaluator Evaluator { get; }

        /// <summary>The program value: the most recent computed value, shared end to end across catenae.</summary>
        public Value LastValue { get; set; } = Value.Decimal(0m);
    }

    /// <summary>Control-flow signal that propagates a statement block's outcome outward.</summary>
    private enum FlowKind
    {
        Normal,
        Break,
        Continue,
        Return,
        Abort,
    }

    /// <summary>
    /// Value is meaningful only for Return; the other kinds carry the default value.
    /// </summary>
    private readonly struct Flow
    {
        private Flow(FlowKind kind, Value value)
        {
            Kind = kind;
            Value = value;
        }

        public FlowKind Kind { get; }

        public Value Value { get; }

        public static Flow Normal() => new(FlowKind.Normal, default);

        public static Flow Break() => new(FlowKind.Break, default);

        public static Flow Continue() => new(FlowKind.Continue, default);

        public static Flow Return(Value value) => new(FlowKind.Return, value);

        public static Flow Abort() => new(FlowKind.Abort, default);
    }

    /// <summary>A structured runner fault that surfaces as an errored outcome, not a host exception.</summary>
    private sealed class RunFaultException : Exception
    {
        public RunFaultException(EngineError error)
        {
            Error = error;
        }

        public EngineError Error { get; }
    }
}
