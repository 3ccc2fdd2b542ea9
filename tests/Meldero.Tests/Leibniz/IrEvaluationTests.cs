/*
 * Tests for evaluating hand-built IR trees with ExpressionEvaluator, for running a sequence with
 * SequenceRunner, and for the IR JSON round trip. Each test gets a new RunContext with new
 * function and unit registries, so no variables or tape entries carry over between tests.
 */
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Units;
using Xunit;

namespace Meldero.Tests.Leibniz;

public class IrEvaluationTests
{
    private static NumberLiteral Num(string text) => new() { Value = text, Type = "Int" };

    private static BinaryOperator Op(string op, IrExpression left, IrExpression right) =>
        new() { Op = op, Left = left, Right = right };

    private static RunContext NewContext() => new(new NumericFunctionRegistry(), new UnitRegistry());

    private static EngineResult<Value> Evaluate(IrExpression expr, RunContext ctx) =>
        new ExpressionEvaluator(new FunctionDispatcher()).Evaluate(expr, ctx);

    [Fact]
    public void Precedence_tree_two_plus_three_times_four_gives_fourteen()
    {
        // Precedence lives in the tree, with 3*4 nested under +, so the result is 2 + 12 = 14 with
        // no parsing involved.
        var result = Evaluate(Op("+", Num("2"), Op("*", Num("3"), Num("4"))), NewContext());

        Assert.True(result.IsSuccess);
        Assert.Equal(14m, result.Value.AsDecimal);
    }

    [Fact]
    public void Variable_is_read_from_the_context()
    {
        var ctx = NewContext();
        // The variable is set on the context before evaluation, so x*2 gives 10.
        ctx.SetVariable("x", Value.Decimal(5m));

        var result = Evaluate(Op("*", new VariableReference { Name = "x" }, Num("2")), ctx);

        Assert.Equal(10m, result.Value.AsDecimal);
    }

    [Fact]
    public void Division_by_zero_fails_with_its_engine_error()
    {
        var result = Evaluate(Op("/", Num("1"), Num("0")), NewContext());

        Assert.False(result.IsSuccess);
        // The check uses the error code, not the message text.
        Assert.Equal("E3005-DIV-BY-ZERO", result.Error!.Code);
    }

    [Fact]
    public void Rational_literal_from_the_cas_bridge_stays_exact()
    {
        // "1/3" with Type BigRational stays an exact rational, not a rounded decimal.
        var result = Evaluate(new NumberLiteral { Value = "1/3", Type = "BigRational" }, NewContext());

        Assert.Equal(new System.Numerics.BigRational(1, 3), result.Value.AsRational);
    }

    [Fact]
    public async Task Runner_runs_a_sequence_with_a_loop_and_returns_its_value()
    {
        var x = new VariableReference { Name = "x" };
        // x starts at 2 and is doubled three times, 2 → 4 → 8 → 16, then returned.
        var file = new CatenaSequenceFile
        {
            Sequence = new SequenceDefinition
            {
                Name = "doubler",
                Body =
                [
                    new AssignmentStatement { Target = x, Expression = Num("2") },
                    new LoopStatement
                    {
                        Count = Num("3"),
                        Body = [new AssignmentStatement { Target = x, Expression = Op("*", x, Num("2")) }],
                    },
                    new ReturnStatement { Expression = x },
                ],
            },
        };
        var ctx = NewContext();

        var outcome = await new SequenceRunner().RunAsync(file, ctx, CancellationToken.None);

        Assert.Equal(RunStatus.Completed, outcome.Status);
        Assert.True(outcome.Returned);
        Assert.Equal(16m, outcome.Result!.Value.AsDecimal);
        // The tape holds four entries after the run; the run performs four assignments.
        Assert.Equal(4, ctx.Tape.Count);
    }

    [Fact]
    public void Ir_document_round_trips_through_json()
    {
        var file = new CatenaSequenceFile
        {
            Sequence = new SequenceDefinition
            {
                Name = "s",
                Params = [new SequenceParameter { Name = "a", Default = Num("1") }],
                Body =
                [
                    new IfStatement
                    {
                        Condition = new BoolLiteral { Value = true },
                        ThenBody = [new DisplayStatement { Expression = new DateLiteral { Value = "2024-03-01" } }],
                    },
                    new CallStatement { SequenceName = "t", Args = [Op("+", new VariableReference { Name = "a" }, Num("1"))] },
                ],
            },
        };

        var json = IrJson.Serialize(file);
        // Deserialized through the base IrDocument type, it must come back as the concrete
        // CatenaSequenceFile.
        var back = Assert.IsType<CatenaSequenceFile>(IrJson.Deserialize<IrDocument>(json));

        // Serializing again gives identical JSON, so each node kind used here survives the round
        // trip.
        Assert.Equal(json, IrJson.Serialize(back));
        Assert.IsType<CallStatement>(back.Sequence.Body[1]);
    }

    [Fact]
    public void Negating_a_rational_literal_stays_exact()
    {
        var third = new NumberLiteral { Value = "1/3", Type = "BigRational" };

        // Unary minus on 1/3 gives exactly −1/3.
        var result = Evaluate(new UnaryOperator { Op = "-", Operand = third }, NewContext());

        Assert.True(result.IsSuccess, result.Error?.Code);
        Assert.Equal(new System.Numerics.BigRational(-1, 3), result.Value.AsRational);
    }
}
