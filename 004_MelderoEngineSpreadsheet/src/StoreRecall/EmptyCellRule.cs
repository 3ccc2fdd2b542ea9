namespace Meldero.Engine.Spreadsheet.StoreRecall;

/// <summary>
/// How a recall treats an empty cell.</summary>
public enum EmptyCellRule
{
    /// <summary>
    /// An empty cell counts as missing (the default).</summary>
    Missing,
    /// <summary>
    /// An empty cell is skipped.
    /// </summary>
    Skip,
}
