using System.Text;

using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Spreadsheet.Functions;

namespace Meldero.Engine.Spreadsheet.StepThrough;

/// <summary>
/// Renders a formula sub-expression tree (shared <see cref="IrExpression"/> IR) to its canonical
/// source text, with minimal parentheses — the <em>source</em> form of a
/// <see cref="FormulaStep"/>. References render as their stored names; the shared
/// <see cref="SpreadsheetFunctionNames"/> canonicaliser renders function names.
/// </summary>
internal sealed class StepExpressionRenderer
{
    // Precedence: comparison binds loosest, unary binds tighter than any binary operator.
    private const int PrecCompare = 1, PrecAdd = 2;
    /// <summary>
    /// PrecPostfix equals PrecUnary, so an index receiver like -A1 renders without brackets as
    /// -A1[0], relying on that tie.
    /// </summary>
    private const int PrecMul = 3, PrecPow = 4, PrecUnary = 5, PrecPostfix = 5;

    private readonly IReadOnlyDictionary<IrExpression, string>? _substituteReduced;

    private StepExpressionRenderer(IReadOnlyDictionary<IrExpression, string>? substituteReduced)
    {
        _substituteReduced = substituteReduced;
    }

    /// <summary>
    /// Renders <paramref name="expr"/> as its plain source text.
    /// </summary>
    public static string RenderSource(IrExpression expr) => new StepExpressionRenderer(null).Render(expr, 0);

    /// <summary>
    /// Renders <paramref name="expr"/> with substitution: any sub-tree
    /// whose node maps to an already-reduced text (matched by reference identity)
    /// renders as that reduced text.
    /// </summary>
    public static string RenderSubstituted(
        IrExpression expr, IReadOnlyDictionary<IrExpression, string> reduced) =>
        new StepExpressionRenderer(reduced).Render(expr, 0);

    private string Render(IrExpression expr, int parentPrecedence)
    {
        // Substitution is checked before the node kind, so a reduced sub-tree replaces its whole
        // text, parentheses included; in 2*(1+3) with the sum reduced to 4, the text is 2*4.
        if (_substituteReduced is not null && _substituteReduced.TryGetValue(expr, out var reduced))
        {
            return reduced;
        }

        return expr switch
        {
            NumberLiteral n => RenderNumber(n),
            TextLiteral t => "\"" + t.Value + "\"",
            BoolLiteral b => b.Value ? "TRUE" : "FALSE",
            VariableReference v => v.Name,
            BinaryOperator b => RenderBinary(b, parentPrecedence),
            UnaryOperator u => RenderUnary(u, parentPrecedence),
            FunctionCall fn => RenderCall(fn.Name, fn.Args),
            IfExpression ife => RenderCall("IF", new[] { ife.Condition, ife.WhenTrue, ife.WhenFalse }),
            IndexExpression ix => Render(ix.Receiver, PrecPostfix) + "[" + Render(ix.Index, 0) + "]",
            _ => expr.Kind,
        };
    }

    /// <summary>
    /// The display form of a numeric literal: its text as written.
    /// </summary>
    private static string RenderNumber(NumberLiteral n) => n.Value;

    private string RenderBinary(BinaryOperator op, int parentPrecedence)
    {
        var precedence = BinaryPrecedence(op.Op);
        // Right side raised by one: for 1-(2-3) the inner '-' is precedence 2, below 3, so it
        // keeps parentheses; for (1-2)-3 the left passes 2 and stays bare as 1-2-3.
        var rightAssoc = op.Op == "^";
        // The left operand of '^' is raised by one, so (2^3)^4 keeps its parentheses and does
        // not read back as 2^(3^4).
        var left = Render(op.Left, rightAssoc ? precedence + 1 : precedence);
        // Left-associative operators parenthesise their right side at the same precedence
        // (1-(2-3)); '^' is right-associative (2^3^4 stays bare on the right).
        var right = Render(op.Right, rightAssoc ? precedence : precedence + 1);
        var text = left + RenderOperator(op.Op) + right;
        return parentPrecedence > precedence ? "(" + text + ")" : text;
    }

    private string RenderUnary(UnaryOperator u, int parentPrecedence)
    {
        var operand = Render(u.Operand, PrecUnary);
        // The operand is rendered at unary precedence, so -(1+2) keeps its parentheses while --A1
        // stays bare.
        var text = u.Op + operand; // unary operators render as printed
        return parentPrecedence > PrecUnary ? "(" + text + ")" : text;
    }

    private string RenderCall(string name, IReadOnlyList<IrExpression> args)
    {
        var sb = new StringBuilder();
        sb.Append(SpreadsheetFunctionNames.Canonicalise(name));
        sb.Append('(');
        for (var i = 0; i < args.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            // Arguments are rendered at precedence 0: the call's own parentheses and commas
            // already separate them.
            sb.Append(Render(args[i], 0));
        }
        sb.Append(')');
        return sb.ToString();
    }

    private static string RenderOperator(string op) => op switch
    {
        "!=" => "<>", // the IR keys inequality as "!="; it displays as <>
        _ => op,
    };

    /// <summary>
    /// An unknown operator gets 0, so it is never parenthesised by its parent but its children
    /// always are.
    /// </summary>
    private static int BinaryPrecedence(string op) => op switch
    {
        "=" or "!=" or "<" or ">" or "<=" or ">=" => PrecCompare,
        "+" or "-" => PrecAdd,
        "*" or "/" => PrecMul,
        "^" => PrecPow,
        _ => 0,
    };
}
