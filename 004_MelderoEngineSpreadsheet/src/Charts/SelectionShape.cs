namespace Meldero.Engine.Spreadsheet.Charts;

/// <summary>
/// How many variables a chart's source selection holds.
/// </summary>
public enum SelectionShape
{
    /// <summary>
    /// A single column of data.</summary>
    OneVariable,
    /// <summary>
    /// Two columns of paired data.</summary>
    TwoVariable,
}
