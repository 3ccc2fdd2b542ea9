using Meldero.Engine.Spreadsheet.Recalc;

namespace Meldero.Desktop.Spreadsheet;

/// <summary>
/// Keeps a copy of the open workbook in the spreadsheet folder after every edit, so a forced stop
/// loses nothing; a save to a file or a new workbook clears it.
/// </summary>
public sealed class SpreadsheetAutoSaveService
{
    private readonly WorkbookFileStore _store;

    public SpreadsheetAutoSaveService(WorkbookFileStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public string AutoSavePath => Path.Combine(_store.Folder, "autosave" + WorkbookFileStore.Extension);

    /// <summary>Writes the workbook to the autosave file; a failed write is skipped (the next edit tries again).</summary>
    public void Schedule(Workbook workbook)
    {
        try
        {
            _store.Write(AutoSavePath, WorkbookService.ToDocument(workbook));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Clear()
    {
        try
        {
            File.Delete(AutoSavePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
