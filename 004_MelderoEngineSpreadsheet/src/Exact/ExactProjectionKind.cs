namespace Meldero.Engine.Spreadsheet.Exact;

/// <summary>
/// How an exact value is projected to a concrete value.
/// </summary>
public enum ExactProjectionKind
{
    /// <summary>
    /// The target cell's value as an integer.</summary>
    Integer,
    /// <summary>
    /// The target cell's value as a fraction.</summary>
    Fraction,
}
