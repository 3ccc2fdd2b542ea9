namespace Meldero.Desktop.Spreadsheet;

/// <summary>Save and open modals for spreadsheet files; each returns null when the user cancels.</summary>
public interface ISpreadsheetFilePicker
{
    /// <summary>
    /// ct defaults to none, so callers may omit it.
    /// </summary>
    Task<string?> PickSaveAsync(string suggestedFileName, CancellationToken ct = default);
    Task<string?> PickOpenAsync(CancellationToken ct = default);
}
