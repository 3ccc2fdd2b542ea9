namespace Meldero.Language.Church.Ast;

/// <summary>A parsed Church source: an optional SEQUENCE header and its statements.</summary>
public sealed record CalcDocument
{
    /// <summary>Null when the source has no SEQUENCE header.</summary>
    public string? SequenceName { get; set; }
    public List<CalcParameter> Parameters { get; set; } = new();
    public List<CalcStatement> Body { get; set; } = new();
    /// <summary>Lexical and syntax diagnostics, plus parse-time warnings.</summary>
    public List<Diagnostic> ParseDiagnostics { get; set; } = new();
}

public sealed record CalcParameter
{
    public string Name { get; set; } = string.Empty;
    public string? AsType { get; set; }
}

/// <summary>Base of every statement: its position, source text, comment and tape annotation.</summary>
public abstract record CalcStatement
{
    public int SourceLine { get; set; }
    public int SourceColumn { get; set; }
    public string? SourceText { get; set; }
    public string? CommentText { get; set; }
    /// <summary>"above" for a comment on its own line, "trailing" for one after code.</summary>
    public string? CommentPosition { get; set; }
    public string? Annotation { get; set; }
}

public sealed record CommentStmt : CalcStatement
{
    public string Text { get; set; } = string.Empty;
}

/// <summary><c>expression -&gt; target[index] [AS type]</c>.</summary>
public sealed record AssignmentStmt : CalcStatement
{
    public CalcExpression Expression { get; set; }
    public IdentifierExpr Target { get; set; }
    public CalcExpression? TargetIndex { get; set; }
    public string? AsTarget { get; set; }
    /// <summary>"type" or "format".</summary>
    public string? AsKind { get; set; }
}

public sealed record ExpressionStmt : CalcStatement
{
    public CalcExpression Expression { get; set; }
}

public sealed record PromptStmt : CalcStatement
{
    public string? PromptText { get; set; }
    public string? ExpectedType { get; set; }
    public IdentifierExpr Target { get; set; }
}

/// <summary>DISPLAY, PRINT or OUT of one expression.</summary>
public sealed record OutputStmt : CalcStatement
{
    public OutputKind Kind { get; set; }
    public CalcExpression Expression { get; set; }
}

public sealed record StoStmt : CalcStatement
{
    public CalcExpression Expression { get; set; }
    public string Slot { get; set; } = string.Empty;
}

public sealed record RclStmt : CalcStatement
{
    public string Slot { get; set; } = string.Empty;
    public IdentifierExpr? Target { get; set; }
}

/// <summary>A bare command call, <c>name(args) [-&gt; target]</c>.</summary>
public sealed record CommandStmt : CalcStatement
{
    public string Name { get; set; } = string.Empty;
    public List<CalcExpression> Args { get; set; } = new();
    public IdentifierExpr? Target { get; set; }
}

public sealed record ApiStmt : CalcStatement
{
    public string Connector { get; set; } = string.Empty;
    public string Function { get; set; } = string.Empty;
    public List<CalcExpression> Args { get; set; } = new();
    public IdentifierExpr? Target { get; set; }
}

public sealed record CallStmt : CalcStatement
{
    public string SequenceName { get; set; } = string.Empty;
    public List<CalcExpression> Args { get; set; } = new();
    public IdentifierExpr? Target { get; set; }
}

public sealed record ReturnStmt : CalcStatement
{
    public CalcExpression? Expression { get; set; }
}

public sealed record JumpStmt : CalcStatement
{
    public string Label { get; set; } = string.Empty;
}

public sealed record CheckpointStmt : CalcStatement
{
    public string Label { get; set; } = string.Empty;
}

public sealed record CheckStmt : CalcStatement
{
    public string? RuleName { get; set; }
}

public sealed record IfStmt : CalcStatement
{
    public CalcExpression Condition { get; set; }
    public List<CalcStatement> ThenBody { get; set; } = new();
    public List<CalcStatement>? OtherwiseBody { get; set; }
}

/// <summary>
/// REPEAT n TIMES (Count), REPEAT WITH IndexVar FROM From TO To, or FOR EACH IndexVar IN
/// Source (IsForEach).
/// </summary>
public sealed record LoopStmt : CalcStatement
{
    public bool IsForEach { get; set; }
    public string? IndexVar { get; set; }
    public CalcExpression? From { get; set; }
    public CalcExpression? To { get; set; }
    public CalcExpression? Source { get; set; }
    public CalcExpression? Count { get; set; }
    public List<CalcStatement> Body { get; set; } = new();
}

/// <summary>REPEAT WHILE / REPEAT UNTIL.</summary>
public sealed record RepeatStmt : CalcStatement
{
    public CalcExpression Condition { get; set; }
    public bool Until { get; set; }
    public List<CalcStatement> Body { get; set; } = new();
}

public sealed record BreakStmt : CalcStatement;

public sealed record ContinueStmt : CalcStatement;

/// <summary>WHEN condition ALWAYS (RuleName null) or WHEN condition AS RULE name.</summary>
public sealed record WhenStmt : CalcStatement
{
    public CalcExpression Condition { get; set; }
    public string? RuleName { get; set; }
    public List<CalcStatement> Action { get; set; } = new();
}

public sealed record ESetStmt : CalcStatement
{
    public string SettingName { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

/// <summary>Base of every expression; <see cref="Span"/> is where it starts.</summary>
public abstract record CalcExpression
{
    public SourceSpan Span { get; set; }
}

public sealed record IdentifierExpr : CalcExpression
{
    public string Name { get; set; } = string.Empty;
}

public sealed record NumberExpr : CalcExpression
{
    public string Value { get; set; } = string.Empty;
    public string NumberType { get; set; } = "Num";
}

public sealed record MoneyExpr : CalcExpression
{
    public string Value { get; set; } = string.Empty;
    /// <summary>A currency glyph such as "$" or an ISO code such as "EUR".</summary>
    public string Currency { get; set; } = string.Empty;
}

public sealed record QuantityExpr : CalcExpression
{
    public string Value { get; set; } = string.Empty;
    public string UnitExpression { get; set; } = string.Empty;
}

public sealed record DurationExpr : CalcExpression
{
    public string Value { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
}

public sealed record TimeExpr : CalcExpression
{
    public string Value { get; set; } = string.Empty;
}

public sealed record TextExpr : CalcExpression
{
    public string Value { get; set; } = string.Empty;
}

public sealed record BoolExpr : CalcExpression
{
    public bool Value { get; set; }
}

public sealed record BagExpr : CalcExpression
{
    public List<CalcExpression> Elements { get; set; } = new();
}

/// <summary>Ans (IsCurrent) or Ans[Index].</summary>
public sealed record AnsExpr : CalcExpression
{
    public bool IsCurrent { get; set; }
    public int Index { get; set; }
}

/// <summary>Op is the operator as written, or "concat" for DISPLAY segments.</summary>
public sealed record BinaryExpr : CalcExpression
{
    public string Op { get; set; } = string.Empty;
    public CalcExpression Left { get; set; }
    public CalcExpression Right { get; set; }
}

/// <summary>Op is "-" or "NOT".</summary>
public sealed record UnaryExpr : CalcExpression
{
    public string Op { get; set; } = string.Empty;
    public CalcExpression Operand { get; set; }
}

public sealed record AsExpr : CalcExpression
{
    public CalcExpression Operand { get; set; }
    public string Target { get; set; } = string.Empty;
    /// <summary>"type" or "format".</summary>
    public string TargetKind { get; set; } = string.Empty;
}

public sealed record CallExpr : CalcExpression
{
    public string Name { get; set; } = string.Empty;
    public List<CalcExpression> Args { get; set; } = new();
}

public sealed record IndexExpr : CalcExpression
{
    public CalcExpression Receiver { get; set; }
    public CalcExpression Index { get; set; }
}

public sealed record PropertyExpr : CalcExpression
{
    public CalcExpression Receiver { get; set; }
    public string Property { get; set; } = string.Empty;
}

/// <summary>ALL Variable IN Source WHERE Predicate.</summary>
public sealed record QueryExpr : CalcExpression
{
    public string Variable { get; set; } = string.Empty;
    public CalcExpression Source { get; set; }
    public CalcExpression Predicate { get; set; }
}
