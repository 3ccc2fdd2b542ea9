namespace Meldero.Engine.Spreadsheet.Model;

/// <summary>
/// The kinds of error a cell can evaluate to.
/// </summary>
public enum CellErrorCode
{
    /// <summary>
    /// Each member is a separate error kind a cell can evaluate to.
    /// </summary>
    DivideByZero,
    Reference,
    Cycle,
    Name,
    Value,
    Number,
    Range,
    NotAvailable,
    Empty,
}
