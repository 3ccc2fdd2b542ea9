/*
 * Exercises TapeService entry by entry: evaluating a line, recomputing dependent lines after an
 * edit, removing entries and rewriting the lines that used them, and dependency checks through
 * rules. NewTape is shared with TapePersistenceTests. When it is given no writer, the tape stays
 * in memory only.
 */
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Units;
using Meldero.Engine.Tape.Computation;
using Meldero.Engine.Tape.Persistence;
using Meldero.Engine.Tape.Session;
using Xunit;

namespace Meldero.Tests.Tape;

public class TapeSessionTests
{
    internal static TapeService NewTape(NDJsonAppendWriter? writer = null)
    {
        return new TapeService(
            new ChurchTapeInputParser(),
            new ExpressionEvaluator(new FunctionDispatcher()),
            new RunContext(new NumericFunctionRegistry(), new UnitRegistry()),
            writer);
    }

    [Fact]
    public void AppendInput_EvaluatesLine()
    {
        var entry = NewTape().AppendInput("2+3");

        Assert.Equal(EntryKind.Input, entry.Kind);
        Assert.Equal(5m, entry.Value!.Value.AsDecimal);
    }

    [Fact]
    public void EditEntry_RecomputesLaterLineThatUsesIt()
    {
        var tape = NewTape();
        var x = tape.AppendInput("2 -> x");
        var later = tape.AppendInput("x * 10");
        Assert.Equal(20m, later.Value!.Value.AsDecimal);

        Assert.True(tape.EditEntry(x.Id, "4 -> x"));

        // The same entry object, later, now holds 4 × 10 = 40, so the edit recomputed it in place.
        Assert.Equal(40m, later.Value!.Value.AsDecimal);
    }

    [Fact]
    public void RemoveEntry_TakesEntryOffTheTape()
    {
        var tape = NewTape();
        var first = tape.AppendInput("1+1");
        var second = tape.AppendInput("3*3");

        var result = tape.RemoveEntry(first.Id);

        Assert.True(result.Removed);
        Assert.Equal(new[] { second }, tape.Entries);
        Assert.Equal(1, second.LineNumber);
    }

    [Fact]
    public void Check_FindsCycleThroughRule()
    {
        var tape = NewTape();
        var x = tape.AppendInput("1 -> x");
        var rule = tape.AppendInput("WHEN x > 0 ALWAYS\nEND");
        tape.EditEntry(rule.Id, "x + 1 -> y");
        // After these edits, y is computed from x and x is computed from y, which forms the cycle.
        tape.EditEntry(x.Id, "y + 1 -> x");

        var outcome = tape.Check();

        Assert.True(outcome.Cycle.HasCycle);
    }

    [Fact]
    public void Check_ByName_StillFiresTheLaterRuleAfterTheEarlierOneIsRemoved()
    {
        var tape = NewTape();
        tape.AppendInput("1 -> x");
        var first = tape.AppendInput("WHEN x > 0 AS RULE r\nEND");
        var second = tape.AppendInput("WHEN x > 0 AS RULE r\nEND");
        tape.RemoveEntry(first.Id);

        // Both rules are named r. Removing the first must not stop Check("r") from finding and
        // recomputing the second.
        Assert.Equal(new[] { second.Id }, tape.Check("r").RecomputedInOrder);
    }

    [Fact]
    public void RemoveEntry_RewritesADividedTermAndKeepsAnEmptyCall()
    {
        var tape = NewTape();
        var x = tape.AppendInput("6 -> x");
        var divided = tape.AppendInput("x / 4");
        var call = tape.AppendInput("random() + x");

        tape.RemoveEntry(x.Id);

        // Removing x replaces it with 1 in the divided term, while in the sum its term is dropped
        // and the empty random() call is kept.
        Assert.Equal("1 / 4", divided.SourceText);
        Assert.Equal("random()", call.SourceText);
    }

    [Fact]
    public void CalcEvaluator_EvaluatesLinearLines()
    {
        var calc = new CalcEvaluator(NewTape());

        // The trailing "=" is accepted, and 12 + 3 = 15.
        Assert.Equal(15m, calc.Evaluate("12+3=").Value!.Value.AsDecimal);
        Assert.Equal(4m, calc.Evaluate("sqrt(16)").Value!.Value.AsDecimal);
        Assert.False(calc.Evaluate("7/0").IsSuccess);
        // Division by zero fails, and an incomplete expression fails with a message that begins
        // with "Syntax error:".
        Assert.StartsWith("Syntax error:", calc.Evaluate("1+").Error);
    }
}
