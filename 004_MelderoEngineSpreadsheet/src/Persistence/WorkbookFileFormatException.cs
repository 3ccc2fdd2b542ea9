namespace Meldero.Engine.Spreadsheet.Persistence;

/// <summary>
/// Thrown when a .cxlsx file is structurally unusable: it is not a ZIP
/// container, a required part is missing, or a part could not be read.
/// Version problems and recoverable damage are reported on
/// <see cref="WorkbookLoadResult"/> instead of being thrown.
///
/// A FileFormatException flavor: the input is wrong, and retrying with the
/// same input will never help.
/// </summary>
public sealed class WorkbookFileFormatException : Exception
{
    public WorkbookFileFormatException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the lower-level failure, such as a part that could not be read, as InnerException
    /// alongside the message.
    /// </summary>
    public WorkbookFileFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
