namespace Meldero.Engine.Spreadsheet.Formula;

/// <summary>
/// The kinds of token a formula's source is split into.
/// </summary>
internal enum FormulaTokenKind
{
    Number,
    String,
    CellRef,
    Range,
    QualifiedCellRef,
    QualifiedRange,
    Identifier,
    Operator,
    LeftParen,
    RightParen,
    LeftBracket,
    RightBracket,
    Comma,
    /// <summary>
    /// Emitted in place of a reference that cannot be resolved.
    /// </summary>
    RefError,
    /// <summary>
    /// Marks the end of the input.
    /// </summary>
    End,
}
