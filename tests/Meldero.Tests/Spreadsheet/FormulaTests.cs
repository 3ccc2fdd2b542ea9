/*
 * Evaluates formula strings against a small sheet holding 1, 2 and 6 in A1:A3. It also checks
 * step-through output and exact fraction projection, and that an overflowing POWER comes back as a
 * failed result.
 */
using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Exact;
using Meldero.Engine.Spreadsheet.Formula;
using Meldero.Engine.Spreadsheet.Functions;
using Meldero.Engine.Spreadsheet.Recalc;
using Meldero.Engine.Spreadsheet.StepThrough;
using Xunit;

namespace Meldero.Tests.Spreadsheet;

public class FormulaTests
{
    private static SheetModel Grid()
    {
        var sheet = new SheetModel(3, 3);
        sheet.SetCell("A1", "1");
        sheet.SetCell("A2", "2");
        sheet.SetCell("A3", "6");
        return sheet;
    }

    [Fact]
    public void FormulaStringsEvaluateOverAGrid()
    {
        SheetModel grid = Grid();
        // The average of 1, 2 and 6 is 3. COUNTIF ">1" counts 2 and 6.
        Assert.Equal(3m, SheetFunctionEvaluation.Evaluate("=AVERAGE(A1:A3)", grid).Value.AsDecimal);
        Assert.Equal("big", SheetFunctionEvaluation.Evaluate("=IF(A3>5, \"big\", \"small\")", grid).Value.AsText);
        Assert.Equal(2m, SheetFunctionEvaluation.Evaluate("=COUNTIF(A1:A3, \">1\")", grid).Value.AsDecimal);
    }

    [Fact]
    public void StepThroughListsNestedStepsAndOneThirdProjectsExactly()
    {
        FormulaStepThroughResult steps = FormulaStepThrough.ForFormula("=SUM(A1:A3)*(A2+1)", Grid());
        Assert.True(steps.Steps.Count > 2);
        // SUM(A1:A3) = 9 and A2 + 1 = 3, so the last step is 27. The second check confirms that
        // the last step keeps the parentheses of (2^3)^2.
        Assert.Equal("27", steps.Steps[^1].ResultText);
        Assert.Equal("(2^3)^2", FormulaStepThrough.ForFormula("=(2^3)^2", Grid()).Steps[^1].Expression);

        FormulaParseResult parse = FormulaParser.Parse("=1/3");
        Value third = SheetFunctionEvaluation.Evaluate(parse, Grid()).Value;
        // The parsed expression is passed in along with the value so the projector can state 1/3
        // exactly, not as a rounded decimal.
        Assert.Equal("1/3", new ExactFractionProjector().TryProject(parse.Expression, third)?.Text);
    }

    [Fact]
    public void PowerBeyondTheDecimalRangeFailsInsteadOfThrowing()
    {
        // 10^30 is larger than the largest decimal (about 7.9 × 10^28), so evaluation must fail
        // without throwing.
        Assert.False(SheetFunctionEvaluation.Evaluate("=POWER(10, 30)", Grid()).IsSuccess);
    }
}
