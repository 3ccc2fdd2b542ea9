/*
 * Drives RecursionEngine with a one-sequence problem and checks the generated table row by row.
 * Bridge and Binary are internal helpers that other test classes reuse to evaluate IR expressions
 * and to build binary nodes.
 */
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Recursion;
using Meldero.Engine.Leibniz.Units;
using Xunit;

namespace Meldero.Tests.Leibniz;

public class RecursionTests
{
    /// <summary>
    /// A fresh evaluator and run context are created on every call, so no variable state is shared
    /// between tests.
    /// </summary>
    internal static CallableBridge Bridge() => new(
        new ExpressionEvaluator(new FunctionDispatcher()),
        new RunContext(new NumericFunctionRegistry(), new UnitRegistry()));

    internal static IrExpression Binary(string op, IrExpression left, IrExpression right)
        => new BinaryOperator { Op = op, Left = left, Right = right };

    [Fact]
    public void DoublingPlusOneFromZero()
    {
        // U(n+1) = 2U(n) + 1, U(0) = 0
        var body = Binary("+", Binary("*", new NumberLiteral { Value = "2" }, new VariableReference { Name = "a" }),
            new NumberLiteral { Value = "1" });
        var problem = new RecursionProblem([new SequenceSpec("a", 1, body, ["a"], [0m])], 0, 6);

        var table = RecursionEngine.Generate(problem, Bridge()).Value;

        // Tracing 2a + 1 from 0 gives 1, 3, 7, 15 and 31, so the table holds six rows.
        Assert.Equal([0m, 1m, 3m, 7m, 15m, 31m], table.Rows.Select(r => r.Cells[0].Value));
    }
}
