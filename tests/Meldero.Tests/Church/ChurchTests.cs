using System.Globalization;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Units;
using Meldero.Language.Church;
using Meldero.Language.Church.Ast;
using Meldero.Language.Church.PhraseBindings;
using Xunit;

namespace Meldero.Tests.Church;

public class ChurchTests
{
    private const string Compound = """
        SEQUENCE Compound(principal, rate, years)
        principal -> balance
        REPEAT years TIMES
            balance * (1 + rate) -> balance
        END
        IF balance > 1000
            DISPLAY balance
        OTHERWISE
            DISPLAY 0
        END
        END
        """;

    private readonly Meldero.Language.Church.Church _church = new();

    [Fact]
    public async Task Program_ParsesValidatesEmitsAndRuns()
    {
        var doc = _church.Parse(Compound, new ParseOptions());
        Assert.False(_church.Validate(doc, new ValidationContext()).HasErrors);
        var file = Assert.IsType<CatenaSequenceFile>(_church.EmitToObject(doc, new EmitOptions()));

        var ctx = new RunContext(new NumericFunctionRegistry(), new UnitRegistry());
        ctx.SetVariable("principal", Value.Decimal(1000m));
        ctx.SetVariable("rate", Value.Decimal(0.1m));
        ctx.SetVariable("years", Value.Decimal(3m));
        var outcome = await new SequenceRunner().RunAsync(file, ctx, CancellationToken.None);

        Assert.Equal(RunStatus.Completed, outcome.Status);
        Assert.Equal(1331m, outcome.Result!.Value.AsDecimal);
    }

    [Fact]
    public void Errors_ComeBackWithCodeLineAndEnglishMessage()
    {
        var doc = _church.Parse("1 -> a\n1 + -> x\ny + 1 -> z", new ParseOptions());
        var diagnostics = _church.Validate(doc, new ValidationContext()).Diagnostics;
        var messages = new ChurchErrorMessageProvider();
        var english = CultureInfo.GetCultureInfo("en");

        var syntax = Assert.Single(diagnostics, d => d.Code == "E1004-SYNTAX-ERROR");
        Assert.Equal(2, syntax.Span.Line);
        Assert.Equal("Syntax error: unexpected token '->'.", messages.Get(syntax, english));
        var semantic = Assert.Single(diagnostics, d => d.Code == "E1001-USE-BEFORE-ASSIGNMENT");
        Assert.Equal(3, semantic.Span.Line);
        Assert.Equal("'y' is used before it is given a value.", messages.Get(semantic, english));
    }

    [Fact]
    public void Parse_HalfTypedHeader_GivesADocumentWithAnErrorDiagnostic()
    {
        foreach (var typed in new[] { "SEQUENCE ", "SEQUENCE sumsq(", "SEQUENCE sumsq(N AS" })
        {
            var doc = _church.Parse(typed, new ParseOptions());
            Assert.Contains(doc.ParseDiagnostics, d => d.IsError && d.Span.Line == 1);
        }
    }

    [Fact]
    public void RoundTripAndRenderCatena_GiveSourceOfTheSameProgram()
    {
        var doc = _church.Parse(Compound, new ParseOptions());
        string source = _church.RoundTrip(doc, RoundTripOptions.Default);
        string rendered = _church.RenderCatena((CatenaSequenceFile)_church.EmitToObject(doc, new EmitOptions()));

        foreach (var text in new[] { source, rendered })
        {
            var again = _church.Parse(text, new ParseOptions());
            Assert.Empty(again.ParseDiagnostics);
            Assert.Equal(source, _church.RoundTrip(again, RoundTripOptions.Default));
        }
    }

    [Fact]
    public void Parse_NumberBeforeWordIsQuantity_ButNotBeforeKeywordOrDivisor()
    {
        CalcExpression Expr(string source) => ((ExpressionStmt)Assert.Single(_church.Parse(source, new ParseOptions()).Body)).Expression;

        Assert.Equal("m*s^-2", Assert.IsType<QuantityExpr>(Expr("5 m*s^-2")).UnitExpression);
        var half = Assert.IsType<BinaryExpr>(Expr("6 m/2"));
        Assert.Equal("m", Assert.IsType<QuantityExpr>(half.Left).UnitExpression);
        Assert.Equal("AND", Assert.IsType<BinaryExpr>(Expr("3 AND TRUE")).Op);
    }

    [Fact]
    public void Parse_AppliesUserAliasesAndWarnsOnAmbiguousPhrase()
    {
        var table = new PhraseBindingTable();
        table.Register("net pay", "netPay");
        table.Register("net pay", "pay2");
        var options = new ParseOptions
        {
            UserAliases = new Dictionary<string, string> { ["show"] = "DISPLAY" },
            PhraseBindings = table,
        };

        var doc = _church.Parse("show pay2", options);

        Assert.IsType<OutputStmt>(Assert.Single(doc.Body));
        var warning = Assert.Single(doc.ParseDiagnostics);
        Assert.Equal("W4001-PHRASE-AMBIGUOUS", warning.Code);
        Assert.Equal("net pay", warning.Slots["phrase"]);
    }

    [Fact]
    public void FindFunction_FindsBuiltInThroughRegistry()
    {
        var church = new Meldero.Language.Church.Church(new NumericFunctionRegistry());

        Assert.Equal("sqrt", church.FindFunction("sqrt")?.Name);
        Assert.Null(church.FindFunction("noSuchFunction"));
    }
}
