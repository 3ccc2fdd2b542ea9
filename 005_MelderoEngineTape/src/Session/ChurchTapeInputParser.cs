/*
 * Turns one tape line into a tape parse result. Church parses the text, the first error diagnostic
 * ends the attempt, and otherwise the document is emitted to IR. Comment statements are then
 * dropped, and exactly one statement must remain. That statement's kind picks the result.
 * Expressions, assignments and rules also carry the variable names their expression reads,
 * gathered by a recursive walk.
 */
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Language.Church;

namespace Meldero.Engine.Tape.Session;

/// <summary>
/// Parses one tape line through Church and reads its single statement as an expression,
/// an assignment (<c>expr -&gt; name</c>), a rule or a check.
/// </summary>
public sealed class ChurchTapeInputParser : ITapeInputParser
{
    private static readonly ChurchErrorMessageProvider Messages = new();
    private readonly Church _church;

    /// <summary>
    /// A null registry is passed on to Church as it is.
    /// </summary>
    public ChurchTapeInputParser(IFunctionRegistry? functions = null)
    {
        _church = new Church(functions);
    }

    public TapeParseResult Parse(string sourceText)
    {
        var doc = _church.Parse(sourceText, new ParseOptions());
        // Only the first error is reported, and warnings never stop the line.
        var error = doc.ParseDiagnostics.FirstOrDefault(d => d.IsError);
        if (error != null)
            return TapeParseResult.Error(Messages.Get(error));

        var file = (CatenaSequenceFile)_church.EmitToObject(doc, new EmitOptions());
        // Comments are dropped so that code with a trailing comment still counts as one statement;
        // an empty line leaves zero and is rejected.
        var body = file.Sequence.Body.Where(s => s is not CommentStatement).ToList();
        if (body.Count != 1)
            return TapeParseResult.Error("A tape line holds exactly one statement.");

        // An indexed assignment (TargetIndex set) matches no arm before the last, so it becomes an
        // error; WHEN ALWAYS carries a null rule name.
        return body[0] switch
        {
            ExpressionStatement e => TapeParseResult.Ok(e.Expression, Names(e.Expression)),
            AssignmentStatement a when a.TargetIndex is null => TapeParseResult.Ok(a.Expression, Names(a.Expression), a.Target.Name),
            CheckStatement c => TapeParseResult.Check(c.RuleName),
            WhenRuleStatement w => TapeParseResult.RuleParse(new TapeRuleParse(w.Condition, Names(w.Condition), w.Action, w.RuleName)),
            WhenAlwaysStatement w => TapeParseResult.RuleParse(new TapeRuleParse(w.Condition, Names(w.Condition), w.Action, null)),
            var s => TapeParseResult.Error($"'{s.Kind}' cannot stand on a tape line."),
        };
    }

    /// <summary>
    /// Distinct names in order of first appearance: for a + b * a it returns [a, b].
    /// </summary>
    private static List<string> Names(IrExpression expr)
    {
        var names = new List<string>();
        Collect(expr, names);
        return names;
    }

    private static void Collect(IrExpression? expr, List<string> names)
    {
        switch (expr)
        {
            case VariableReference v:
                if (!names.Contains(v.Name)) names.Add(v.Name);
                break;
            case UnaryOperator u:
                Collect(u.Operand, names);
                break;
            case BinaryOperator b:
                Collect(b.Left, names);
                Collect(b.Right, names);
                break;
            case FunctionCall c:
                foreach (var arg in c.Args) Collect(arg, names);
                break;
            case IndexExpression i:
                Collect(i.Receiver, names);
                Collect(i.Index, names);
                break;
            case BagLiteral bag:
                // A named bag element contributes its inner expression; literal kinds match no
                // case and add nothing.
                foreach (var el in bag.Elements) Collect(el is BagNamedElement n ? n.Expression : el, names);
                break;
        }
    }
}
