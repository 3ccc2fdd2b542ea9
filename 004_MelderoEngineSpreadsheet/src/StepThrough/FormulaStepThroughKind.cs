namespace Meldero.Engine.Spreadsheet.StepThrough;

/// <summary>
/// What kind of cell a formula step-through describes.
/// </summary>
public enum FormulaStepThroughKind
{
    /// <summary>
    /// A parseable formula.</summary>
    Formula,
    /// <summary>
    /// A scalar (no formula) constant.</summary>
    Constant,
    /// <summary>
    /// A text cell.</summary>
    Text,
    /// <summary>
    /// A blank cell.</summary>
    Blank,
    /// <summary>
    /// A formula that failed to parse.</summary>
    ParseError,
}
