namespace Meldero.Engine.Spreadsheet.Formula;

/// <summary>
/// What kind of failure produced a formula parse error.
/// <see cref="General"/> is every ordinary syntax error; <see cref="MalformedRange"/> is a range
/// spelling whose shape isn't accepted.
/// </summary>
public enum FormulaParseErrorCause
{
    /// <summary>
    /// Every syntax error that is not a malformed range.
    /// </summary>
    General,
    /// <summary>
    /// Kept apart from General so a bad range spelling can be reported on its own.
    /// </summary>
    MalformedRange,
}
