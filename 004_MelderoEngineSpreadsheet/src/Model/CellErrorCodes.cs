/*
 * Maps each CellErrorCode to the short symbol a cell displays and to a default readable message,
 * using two independent switch lookups with no shared state, and any code not listed falls to a
 * generic catch-all.
 */
namespace Meldero.Engine.Spreadsheet.Model;

public static class CellErrorCodes
{
    // Short symbol shown for an error code.
    public static string Symbol(CellErrorCode code) => code switch
    {
        CellErrorCode.DivideByZero => "#DIV/0",
        CellErrorCode.Reference => "#REF",
        CellErrorCode.Cycle => "#CYCLE",
        CellErrorCode.Name => "#NAME",
        CellErrorCode.Value => "#VALUE",
        CellErrorCode.Number => "#NUM",
        CellErrorCode.Range => "#RANGE",
        CellErrorCode.NotAvailable => "#N/A",
        CellErrorCode.Empty => "#EMPTY",
        _ => "#ERROR",
    };

    /// <summary>
    /// Pairs with Symbol and lists the same nine codes; a new code added to only one switch gets
    /// "#ERROR" or "Error." from the other, e.g. a new code would show its symbol but the message
    /// "Error.".
    /// </summary>
    public static string DefaultMessage(CellErrorCode code) => code switch
    {
        CellErrorCode.DivideByZero => "Division by zero.",
        CellErrorCode.Reference => "Reference to a cell outside the sheet, or to a deleted cell.",
        CellErrorCode.Cycle => "Circular reference: this cell depends on itself.",
        CellErrorCode.Name => "Unknown function or undefined name.",
        CellErrorCode.Value => "A value has the wrong type for this operation.",
        CellErrorCode.Number => "The result is not a real number or is out of range.",
        CellErrorCode.Range => "The range is malformed.",
        CellErrorCode.NotAvailable => "The value is not available.",
        CellErrorCode.Empty => "No numbers in the range yet.",
        _ => "Error.",
    };
}
