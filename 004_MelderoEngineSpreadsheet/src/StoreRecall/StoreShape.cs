namespace Meldero.Engine.Spreadsheet.StoreRecall;

/// <summary>
/// The payload shape a <c>store</c> produces.
/// </summary>
public enum StoreShape
{
    /// <summary>
    /// A flat, ordered list of elements.</summary>
    List,
    /// <summary>
    /// A single-axis list.</summary>
    Vector,
    /// <summary>
    /// A two-dimensional rectangular grid.</summary>
    Matrix,
    /// <summary>
    /// An alphabetic list.</summary>
    Alpha,
}
