namespace Meldero.Engine.Spreadsheet.Model;

/// <summary>
/// The error a cell evaluated to: its code, the code's message, an optional detail and the
/// cell the error arose in.
/// </summary>
public sealed record CellError(CellErrorCode Code, string Message, string? Detail, CellAddress? RootCell)
{
    /// <summary>The short symbol shown in the cell, e.g. <c>#DIV/0</c>.</summary>
    public string Symbol => CellErrorCodes.Symbol(Code);

    public static CellError Of(CellErrorCode code, CellAddress? rootCell = null, string? detail = null) =>
        new(code, CellErrorCodes.DefaultMessage(code), detail, rootCell);

    public CellError WithRoot(CellAddress rootCell) => this with { RootCell = rootCell };
}
