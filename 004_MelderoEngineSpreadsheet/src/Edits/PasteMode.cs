namespace Meldero.Engine.Spreadsheet.Edits;

/// <summary>
/// How a clipboard applies at a paste target.</summary>
public enum PasteMode
{
    /// <summary>
    /// The default — places every non-blank cell (content and attributes) at the target.</summary>
    Normal,
    /// <summary>
    /// Content-only — places a cell's content but leaves the target cell's other attributes
    /// untouched.</summary>
    FormulasOnly,
    /// <summary>
    /// Values-only paste — evaluates a clipboard cell and writes its value at the target as a
    /// constant.</summary>
    ValuesOnly,
    /// <summary>
    /// Transposed paste — rows and columns are swapped.</summary>
    Transpose,
}
