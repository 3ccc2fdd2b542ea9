/*
 * Turns a parsed calculation document back into source text, choosing at each statement and
 * expression node the fixed keyword layout for that node type. RoundTrip writes the optional
 * sequence header and footer and hands the body to WriteBlock. WriteBlock and WriteStatement then
 * recurse, indenting one level deeper for each nested block. Each expression goes through Expr,
 * and identifiers pass through Ident, so an optional phrase-binding table can swap in alternate
 * spellings wherever a name is printed. The renderer keeps no state between calls; the builder,
 * the indent depth and the table are passed down explicitly.
 */
using System.Text;
using Meldero.Language.Church.Ast;
using Meldero.Language.Church.PhraseBindings;

namespace Meldero.Language.Church.Emitter;

/// <summary>
/// Renders a <see cref="CalcDocument"/> back into Catena-style source text. When
/// <see cref="RoundTripOptions.RenderPhraseBindings"/> and a primitive table are supplied, identifiers whose
/// primitives have a <see cref="PhraseBinding"/> are emitted using the declared Church-text spelling instead
/// of the implementation identifier. Otherwise this is conservative identifier-preserving rendering.
/// </summary>
public sealed class CatenaRoundTripper : IRoundTripper
{
    public string RoundTrip(CalcDocument doc, RoundTripOptions options)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(options);
        // Phrase spelling is used only when the option flag is set and the supplied bindings
        // object is a PhraseBindingTable; in every other case the table is null and Ident falls
        // back to raw identifier names.
        var phrase = options.RenderPhraseBindings ? options.PhraseBindings as PhraseBindingTable : null;
        var sb = new StringBuilder();
        // A document with a sequence name gets a SEQUENCE header and a closing END; a document
        // without one is rendered as a bare body at indent 0. For example, a sequence Area with
        // parameters w and h typed Number gives "SEQUENCE Area(w, h AS Number)".
        if (doc.SequenceName is not null)
        {
            sb.Append("SEQUENCE ").Append(doc.SequenceName).Append('(');
            sb.Append(string.Join(", ", doc.Parameters.Select(p => p.AsType is null ? p.Name : $"{p.Name} AS {p.AsType}")));
            sb.Append(')').Append('\n');
        }
        WriteBlock(sb, doc.Body, indent: 0, phrase);
        if (doc.SequenceName is not null)
        {
            sb.Append("END").Append('\n');
        }
        return sb.ToString();
    }

    private void WriteBlock(StringBuilder sb, IReadOnlyList<CalcStatement> body, int indent, PhraseBindingTable? phrase)
    {
        foreach (var s in body)
        {
            WriteStatement(sb, s, indent, phrase);
        }
    }

    private void WriteStatement(StringBuilder sb, CalcStatement s, int indent, PhraseBindingTable? phrase)
    {
        // Four spaces per nesting level, so a statement at indent 2 gets eight leading spaces.
        var pad = new string(' ', indent * 4);
        switch (s)
        {
            case CommentStmt c:
                sb.Append(pad).Append("# ").Append(c.Text).Append('\n');
                break;
            case AssignmentStmt a:
                // Assignments are written value-first with an arrow to the target, e.g. "a + 1 ->
                // total" or, with an index, "a + 1 -> list[2]".
                sb.Append(pad).Append(Expr(a.Expression, phrase)).Append(" -> ");
                sb.Append(Target(a.Target, a.TargetIndex, phrase));
                if (a.AsTarget is not null)
                {
                    sb.Append(" AS ").Append(a.AsTarget);
                }
                // Single-line statements end by calling AppendComment, which also writes the
                // line's newline. Block statements, BREAK, CONTINUE and standalone comments write
                // their own newline and carry no trailing comment.
                AppendComment(sb, s);
                break;
            case ExpressionStmt e:
                sb.Append(pad).Append(Expr(e.Expression, phrase));
                AppendComment(sb, s);
                break;
            case PromptStmt p:
                sb.Append(pad).Append("PROMPT");
                if (p.PromptText is not null)
                {
                    sb.Append(" \"").Append(p.PromptText).Append('"');
                }

                if (p.ExpectedType is not null)
                {
                    sb.Append(" AS ").Append(p.ExpectedType);
                }

                sb.Append(" -> ").Append(Ident(p.Target, phrase));
                AppendComment(sb, s);
                break;
            case OutputStmt o:
                // Any output kind other than Display or Print is written with the OUT keyword.
                sb.Append(pad)
                    .Append(o.Kind switch
                    {
                        OutputKind.Display => "DISPLAY ",
                        OutputKind.Print => "PRINT ",
                        _ => "OUT "
                    })
                    .Append(Expr(o.Expression, phrase));
                AppendComment(sb, s);
                break;
            case StoStmt st:
                // The storage slot is appended as it stands, not through Ident, so phrase bindings
                // never rename slots; the same holds for RCL.
                sb.Append(pad).Append("STO ").Append(Expr(st.Expression, phrase)).Append(" -> ").Append(st.Slot);
                AppendComment(sb, s);
                break;
            case RclStmt rc:
                sb.Append(pad).Append("RCL ").Append(rc.Slot);
                if (rc.Target is not null)
                {
                    sb.Append(" -> ").Append(Ident(rc.Target, phrase));
                }

                AppendComment(sb, s);
                break;
            case ApiStmt api:
                // Connector and function names are wrapped in quotes. Each argument is prefixed
                // with ", ", so a call with no arguments renders as API("conn", "fn").
                sb.Append(pad).Append("API(\"").Append(api.Connector).Append("\", \"").Append(api.Function).Append('"');
                foreach (var argExpr in api.Args)
                {
                    sb.Append(", ").Append(Expr(argExpr, phrase));
                }

                sb.Append(')');
                if (api.Target is not null)
                {
                    sb.Append(" -> ").Append(Ident(api.Target, phrase));
                }

                AppendComment(sb, s);
                break;
            case CallStmt call:
                sb.Append(pad).Append("CALL ").Append(call.SequenceName).Append('(');
                sb.Append(string.Join(", ", call.Args.Select(x => Expr(x, phrase))));
                sb.Append(')');
                if (call.Target is not null)
                {
                    sb.Append(" -> ").Append(Ident(call.Target, phrase));
                }

                AppendComment(sb, s);
                break;
            case ReturnStmt ret:
                sb.Append(pad).Append("RETURN");
                if (ret.Expression is not null)
                {
                    sb.Append(' ').Append(Expr(ret.Expression, phrase));
                }

                AppendComment(sb, s);
                break;
            case JumpStmt j:
                sb.Append(pad).Append("JUMP TO ").Append(j.Label);
                AppendComment(sb, s);
                break;
            case CheckpointStmt cp:
                sb.Append(pad).Append("CHECKPOINT ").Append(cp.Label);
                AppendComment(sb, s);
                break;
            case CheckStmt ck:
                sb.Append(pad).Append("CHECK");
                if (ck.RuleName is not null)
                {
                    sb.Append(' ').Append(ck.RuleName);
                }

                AppendComment(sb, s);
                break;
            case ESetStmt set:
                sb.Append(pad).Append("ESET ").Append(set.SettingName).Append(' ').Append(set.Value);
                AppendComment(sb, s);
                break;
            case IfStmt i:
                sb.Append(pad).Append("IF ").Append(Expr(i.Condition, phrase)).Append('\n');
                WriteBlock(sb, i.ThenBody, indent + 1, phrase);
                // A null or empty else-branch omits OTHERWISE entirely. An else-branch holding
                // exactly one IfStmt is flattened into an OTHERWISE IF line at the same indent
                // instead of a nested IF block. The whole chain then shares the single END written
                // below.
                if (i.OtherwiseBody is not null && i.OtherwiseBody.Count > 0)
                {
                    if (i.OtherwiseBody.Count == 1 && i.OtherwiseBody[0] is IfStmt chainedIf)
                    {
                        WriteOtherwiseIf(sb, chainedIf, indent, phrase);
                    }
                    else
                    {
                        sb.Append(pad).Append("OTHERWISE").Append('\n');
                        WriteBlock(sb, i.OtherwiseBody, indent + 1, phrase);
                    }
                }

                sb.Append(pad).Append("END").Append('\n');
                break;
            case LoopStmt l:
                WriteLoop(sb, l, indent, pad, phrase);
                break;
            case RepeatStmt rep:
                sb.Append(pad).Append(rep.Until ? "REPEAT UNTIL " : "REPEAT WHILE ").Append(Expr(rep.Condition, phrase)).Append('\n');
                WriteBlock(sb, rep.Body, indent + 1, phrase);
                sb.Append(pad).Append("END").Append('\n');
                break;
            case BreakStmt:
                sb.Append(pad).Append("BREAK").Append('\n');
                break;
            case ContinueStmt:
                sb.Append(pad).Append("CONTINUE").Append('\n');
                break;
            case WhenStmt w:
                sb.Append(pad).Append("WHEN ").Append(Expr(w.Condition, phrase));
                // A WHEN with no rule name is rendered with ALWAYS; otherwise it is rendered with
                // AS RULE and the name.
                sb.Append(w.RuleName is null ? " ALWAYS" : " AS RULE " + w.RuleName).Append('\n');
                WriteBlock(sb, w.Action, indent + 1, phrase);
                sb.Append(pad).Append("END").Append('\n');
                break;
            case CommandStmt cmd:
                sb.Append(pad).Append(cmd.Name).Append('(');
                sb.Append(string.Join(", ", cmd.Args.Select(x => Expr(x, phrase))));
                sb.Append(')');
                if (cmd.Target is not null)
                {
                    sb.Append(" -> ").Append(Ident(cmd.Target, phrase));
                }

                AppendComment(sb, s);
                break;
        }
    }

    /// <summary>
    /// Writes one OTHERWISE IF arm and recurses while each else-branch is again a lone IfStmt,
    /// keeping every arm at the parent's indent. It writes no END itself, because the enclosing IF
    /// case closes the entire chain.
    /// </summary>
    private void WriteOtherwiseIf(StringBuilder sb, IfStmt nested, int indent, PhraseBindingTable? phrase)
    {
        var pad = new string(' ', indent * 4);
        sb.Append(pad).Append("OTHERWISE IF ").Append(Expr(nested.Condition, phrase)).Append('\n');
        WriteBlock(sb, nested.ThenBody, indent + 1, phrase);
        if (nested.OtherwiseBody is not null && nested.OtherwiseBody.Count > 0)
        {
            if (nested.OtherwiseBody.Count == 1 && nested.OtherwiseBody[0] is IfStmt further)
            {
                WriteOtherwiseIf(sb, further, indent, phrase);
            }
            else
            {
                sb.Append(pad).Append("OTHERWISE").Append('\n');
                WriteBlock(sb, nested.OtherwiseBody, indent + 1, phrase);
            }
        }
    }

    private void WriteLoop(StringBuilder sb, LoopStmt loop, int indent, string pad, PhraseBindingTable? phrase)
    {
        // The loop form is picked in priority order. A for-each is used when the loop is flagged
        // as one and has a source. Otherwise the ranged form is used when an index variable and
        // both bounds are present. Otherwise the count form is used, e.g. "REPEAT 3 TIMES".
        if (loop.IsForEach && loop.Source is not null)
        {
            sb.Append(pad).Append("FOR EACH ").Append(loop.IndexVar!).Append(" IN ").Append(Expr(loop.Source, phrase)).Append('\n');
        }
        else if (loop is { IndexVar: not null, From: not null, To: not null })
        {
            sb.Append(pad).Append("REPEAT WITH ").Append(loop.IndexVar!).Append(" FROM ").Append(Expr(loop.From!, phrase)).Append(" TO ").Append(Expr(loop.To!, phrase)).Append('\n');
        }
        else
        {
            sb.Append(pad).Append("REPEAT ").Append(Expr(loop.Count!, phrase)).Append(" TIMES").Append('\n');
        }

        WriteBlock(sb, loop.Body, indent + 1, phrase);
        sb.Append(pad).Append("END").Append('\n');
    }

    private static void AppendComment(StringBuilder sb, CalcStatement s)
    {
        // The trailing comment is separated from the code by four spaces and "# ", e.g. "x -> y
        // # note".
        if (s.CommentText is not null)
        {
            sb.Append("    # ").Append(s.CommentText);
        }

        sb.Append('\n');
    }

    private static string Target(IdentifierExpr target, CalcExpression? index, PhraseBindingTable? phrase)
    {
        var name = Ident(target, phrase);
        return index is null ? name : $"{name}[{Expr(index, phrase)}]";
    }

    /// <summary>
    /// With no table, the null-conditional yields null, the comparison with true is false, and the
    /// raw name is kept; a resolved phrase spelling replaces the name only when the lookup
    /// succeeds.
    /// </summary>
    private static string Ident(IdentifierExpr id, PhraseBindingTable? phrase)
        => phrase?.TryResolveIdentifier(id.Name, out var phraseName) == true ? phraseName : id.Name;

    /// <summary>
    /// Literal nodes emit their stored text directly, so numbers keep their source formatting. Only
    /// text literals get quotes added, and booleans map to TRUE/FALSE. Operand positions go through
    /// Wrap so compound subexpressions are parenthesised.
    /// </summary>
    private static string Expr(CalcExpression e, PhraseBindingTable? phrase) => e switch
    {
        NumberExpr n => n.Value,
        MoneyExpr m => RenderMoney(m),
        QuantityExpr q => $"{q.Value} {q.UnitExpression}",
        DurationExpr dur => $"{dur.Value} {dur.Unit}",
        TimeExpr t => t.Value,
        TextExpr txt => $"\"{txt.Value}\"",
        BoolExpr b => b.Value ? "TRUE" : "FALSE",
        BagExpr bag => $"[{string.Join(", ", bag.Elements.Select(x => Expr(x, phrase)))}]",
        IdentifierExpr id => Ident(id, phrase),
        AnsExpr ans => ans.IsCurrent ? "Ans" : $"Ans[{ans.Index}]",
        BinaryExpr bin => RenderBinary(bin, phrase),
        UnaryExpr u => u.Op == "NOT" ? $"NOT {Wrap(u.Operand, phrase)}" : $"-{Wrap(u.Operand, phrase)}",
        AsExpr aExpr => $"{Wrap(aExpr.Operand, phrase)} AS {aExpr.Target}",
        CallExpr c => $"{c.Name}({string.Join(", ", c.Args.Select(x => Expr(x, phrase)))})",
        IndexExpr idx => $"{Wrap(idx.Receiver, phrase)}[{Expr(idx.Index, phrase)}]",
        PropertyExpr p => $"{Wrap(p.Receiver, phrase)}.{p.Property}",
        QueryExpr q => $"ALL {q.Variable} IN {Expr(q.Source, phrase)} WHERE {Expr(q.Predicate, phrase)}",
        _ => string.Empty,
    };

    /// <summary>
    /// A one-character currency is treated as a prefix symbol, so "$" with 5 gives "$5". A longer
    /// code follows the amount, so 12.50 with EUR gives "12.50 EUR".
    /// </summary>
    private static string RenderMoney(MoneyExpr m) =>
        m.Currency.Length == 1 ? $"{m.Currency}{m.Value}" : $"{m.Value} {m.Currency}";

    private static string RenderBinary(BinaryExpr bin, PhraseBindingTable? phrase)
    {
        // Concatenation has no operator text; its operands are simply separated by a space, e.g.
        // "a" and "b" become "a b".
        if (bin.Op == "concat")
        {
            return $"{Wrap(bin.Left, phrase)} {Wrap(bin.Right, phrase)}";
        }

        return $"{Wrap(bin.Left, phrase)} {bin.Op} {Wrap(bin.Right, phrase)}";
    }

    /// <summary>
    /// Binary, NOT and AS operands are always parenthesised, so nesting survives without any
    /// precedence knowledge. For example, a + b used as the left side of * renders as "(a + b) *
    /// c", and a NOT operand renders as "NOT (NOT x)". Negation and atomic expressions are left
    /// unwrapped.
    /// </summary>
    private static string Wrap(CalcExpression e, PhraseBindingTable? phrase) => e switch
    {
        BinaryExpr => $"({Expr(e, phrase)})",
        UnaryExpr { Op: "NOT" } => $"({Expr(e, phrase)})",
        AsExpr => $"({Expr(e, phrase)})",
        _ => Expr(e, phrase),
    };
}
