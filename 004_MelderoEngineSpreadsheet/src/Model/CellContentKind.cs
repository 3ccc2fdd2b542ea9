namespace Meldero.Engine.Spreadsheet.Model;

/// <summary>
/// What a cell holds.
/// </summary>
public enum CellContentKind
{
    /// <summary>
    /// Nothing.</summary>
    Empty,
    /// <summary>
    /// A constant value.</summary>
    Constant,
    /// <summary>
    /// A formula.</summary>
    Formula,
    /// <summary>
    /// Text.</summary>
    Text,
}
