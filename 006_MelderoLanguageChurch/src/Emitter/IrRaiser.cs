/*
 * Turns a Leibniz IR sequence file into a Church syntax tree. Raise builds the document header and
 * passes the body to Block, which raises each statement through RaiseStatement. RaiseStatement
 * lets LiftStatement build the node for the statement's kind, then copies the source position,
 * comment and annotation onto it. Expressions go through RaiseExpr. Both switches recurse through
 * Block and Exprs for nested bodies and argument lists. A statement or expression kind with no
 * case throws InvalidOperationException naming its Kind, so it cannot be raised.
 */
using Meldero.Engine.Leibniz.Ir;
using Meldero.Language.Church.Ast;

namespace Meldero.Language.Church.Emitter;

/// <summary>
/// Raises Leibniz IR back to a syntax tree: the inverse of <see cref="IrEmitter"/>. What the IR
/// does not keep (a loop's index variable, spans) does not come back.
/// </summary>
public sealed class IrRaiser
{
    public CalcDocument Raise(CatenaSequenceFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        var sequence = file.Sequence;
        // A null Params list raises to an empty parameter list, and a null body raises to an empty
        // Body.
        return new CalcDocument
        {
            // The emitter writes a missing name as "", so "" raises to a headerless document.
            SequenceName = string.IsNullOrEmpty(sequence.Name) ? null : sequence.Name,
            Parameters = sequence.Params?.Select(p => new CalcParameter { Name = p.Name, AsType = p.AsType }).ToList() ?? new(),
            Body = Block(sequence.Body),
        };
    }

    /// <summary>
    /// Null becomes an empty list, so no caller has to check for a missing body; Select keeps the
    /// statements in their IR order.
    /// </summary>
    private static List<CalcStatement> Block(IEnumerable<IrStatement>? body)
        => body?.Select(RaiseStatement).ToList() ?? new();

    private static List<CalcExpression> Exprs(IEnumerable<IrExpression>? args)
        => args?.Select(RaiseExpr).ToList() ?? new();

    /// <summary>
    /// Null in, null out: optional targets such as RCL, API and CALL results stay null, and the
    /// null-forgiving uses mark places where the node expects a target.
    /// </summary>
    private static IdentifierExpr? Ident(VariableReference? v)
        => v is null ? null : new IdentifierExpr { Name = v.Name };

    /// <summary>
    /// Lifting first and decorating afterwards keeps the shared metadata out of every per-kind case
    /// in LiftStatement; source line and text are copied for every statement.
    /// </summary>
    private static CalcStatement RaiseStatement(IrStatement ir)
    {
        var s = LiftStatement(ir);
        s.SourceLine = ir.SourceLine;
        s.SourceText = ir.SourceText;
        // Comment text and position are set only when the IR carries a comment; otherwise they
        // keep the node's defaults.
        if (ir.Comment is not null)
        {
            s.CommentText = ir.Comment.Text;
            s.CommentPosition = ir.Comment.Position;
        }

        // Only the annotation's text is kept, and a missing annotation raises to null.
        s.Annotation = ir.Annotation?.Text;
        return s;
    }

    /// <summary>
    /// Display, print and out all become OutputStmt, told apart by Kind. Both WHEN forms become
    /// WhenStmt, with RuleName left unset for the always form. The range loop pattern must stay
    /// above the plain LoopStatement case, which would otherwise catch it first. An ESET value that
    /// is not a text literal raises to an empty string.
    /// </summary>
    private static CalcStatement LiftStatement(IrStatement ir) => ir switch
    {
        AssignmentStatement a => new AssignmentStmt
        {
            Target = Ident(a.Target)!,
            TargetIndex = a.TargetIndex is null ? null : RaiseExpr(a.TargetIndex),
            Expression = RaiseExpr(a.Expression),
            AsTarget = a.AsTarget,
            AsKind = a.AsKind,
        },
        ExpressionStatement e => new ExpressionStmt { Expression = RaiseExpr(e.Expression) },
        CommentStatement c => new CommentStmt { Text = c.Text },
        PromptStatement p => new PromptStmt { PromptText = p.PromptText, Target = Ident(p.Target)!, ExpectedType = p.ExpectedType },
        DisplayStatement d => new OutputStmt { Kind = OutputKind.Display, Expression = RaiseExpr(d.Expression) },
        PrintStatement p => new OutputStmt { Kind = OutputKind.Print, Expression = RaiseExpr(p.Expression) },
        OutStatement o => new OutputStmt { Kind = OutputKind.Out, Expression = RaiseExpr(o.Expression) },
        StoStatement st => new StoStmt { Expression = RaiseExpr(st.Expression), Slot = st.Slot },
        RclStatement r => new RclStmt { Slot = r.Slot, Target = Ident(r.Target) },
        CommandCallStatement cm => new CommandStmt { Name = cm.Name, Args = Exprs(cm.Args) },
        ApiCallStatement ap => new ApiStmt { Connector = ap.Connector, Function = ap.Function, Args = Exprs(ap.Args), Target = Ident(ap.Target) },
        CallStatement call => new CallStmt { SequenceName = call.SequenceName, Args = Exprs(call.Args), Target = Ident(call.Target) },
        ReturnStatement ret => new ReturnStmt { Expression = ret.Expression is null ? null : RaiseExpr(ret.Expression) },
        JumpStatement j => new JumpStmt { Label = j.Label },
        CheckpointStatement cp => new CheckpointStmt { Label = cp.Label },
        CheckStatement ck => new CheckStmt { RuleName = ck.RuleName },
        IfStatement iff => new IfStmt
        {
            Condition = RaiseExpr(iff.Condition),
            ThenBody = Block(iff.ThenBody),
            OtherwiseBody = iff.OtherwiseBody is null ? null : Block(iff.OtherwiseBody),
        },
        // A range count came from REPEAT WITH; its index variable is not in the IR.
        LoopStatement { Count: RangeExpression range } loop => new LoopStmt
        {
            From = RaiseExpr(range.From),
            To = RaiseExpr(range.To),
            Count = RaiseExpr(range.To),
            Body = Block(loop.Body),
        },
        LoopStatement loop => new LoopStmt { Count = RaiseExpr(loop.Count), Body = Block(loop.Body) },
        RepeatStatement rs => new RepeatStmt { Condition = RaiseExpr(rs.Condition), Until = rs.Until, Body = Block(rs.Body) },
        BreakStatement => new BreakStmt(),
        ContinueStatement => new ContinueStmt(),
        WhenAlwaysStatement w => new WhenStmt { Condition = RaiseExpr(w.Condition), Action = Block(w.Action) },
        WhenRuleStatement w => new WhenStmt { Condition = RaiseExpr(w.Condition), RuleName = w.RuleName, Action = Block(w.Action) },
        ESetStatement es => new ESetStmt { SettingName = es.SettingName, Value = (es.Value as TextLiteral)?.Value ?? string.Empty },
        _ => throw new InvalidOperationException($"Cannot raise IR statement {ir.Kind}."),
    };

    /// <summary>
    /// Literals copy their values. A PhraseBinding raises to a plain identifier named by its bound
    /// identifier, so the phrase is not restored. An Ans reference with no index raises with Index
    /// 0. A dotted call is raised only when its method is "where" and it has exactly two arguments,
    /// the first a variable reference; that becomes a QueryExpr over the receiver, and any other
    /// dotted call falls to the default and throws.
    /// </summary>
    private static CalcExpression RaiseExpr(IrExpression ir) => ir switch
    {
        NumberLiteral n => new NumberExpr { Value = n.Value, NumberType = n.Type },
        MoneyLiteral m => new MoneyExpr { Value = m.Value, Currency = m.Currency },
        QuantityLiteral q => new QuantityExpr { Value = q.Value, UnitExpression = q.UnitExpression },
        DurationLiteral d => new DurationExpr { Value = d.Value, Unit = d.Unit },
        TimeLiteral t => new TimeExpr { Value = t.Value },
        TextLiteral t => new TextExpr { Value = t.Value },
        BoolLiteral b => new BoolExpr { Value = b.Value },
        BagLiteral bag => new BagExpr { Elements = Exprs(bag.Elements) },
        VariableReference v => new IdentifierExpr { Name = v.Name },
        PhraseBinding p => new IdentifierExpr { Name = p.BoundIdentifier },
        AnsReference a => new AnsExpr { IsCurrent = a.IsCurrent, Index = a.Index ?? 0 },
        BinaryOperator b => new BinaryExpr { Op = b.Op, Left = RaiseExpr(b.Left), Right = RaiseExpr(b.Right) },
        UnaryOperator u => new UnaryExpr { Op = u.Op, Operand = RaiseExpr(u.Operand) },
        AsConversion a => new AsExpr { Operand = RaiseExpr(a.Operand), Target = a.Target, TargetKind = a.TargetKind },
        FunctionCall c => new CallExpr { Name = c.Name, Args = Exprs(c.Args) },
        IndexExpression ix => new IndexExpr { Receiver = RaiseExpr(ix.Receiver), Index = RaiseExpr(ix.Index) },
        PropertyAccess p => new PropertyExpr { Receiver = RaiseExpr(p.Receiver), Property = p.Property },
        DottedMethodCall { Method: "where", Args: [VariableReference variable, var predicate] } q => new QueryExpr
        {
            Variable = variable.Name,
            Source = RaiseExpr(q.Receiver),
            Predicate = RaiseExpr(predicate),
        },
        _ => throw new InvalidOperationException($"Cannot raise IR expression {ir.Kind}."),
    };
}
