using Meldero.Engine.Spreadsheet.Persistence;

namespace Meldero.Desktop.Spreadsheet;

/// <summary>At start, offers the autosave that an earlier session left behind (it was not saved or cleared).</summary>
public sealed class SpreadsheetRecoveryCoordinator
{
    private readonly WorkbookFileStore _store;
    private readonly SpreadsheetAutoSaveService _autoSave;

    public SpreadsheetRecoveryCoordinator(WorkbookFileStore store, SpreadsheetAutoSaveService autoSave)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _autoSave = autoSave ?? throw new ArgumentNullException(nameof(autoSave));
        HasRecoverable = File.Exists(autoSave.AutoSavePath);
        SavedAt = HasRecoverable ? File.GetLastWriteTime(autoSave.AutoSavePath) : default;
    }

    /// <summary>Whether an autosave was found when the program started.</summary>
    public bool HasRecoverable { get; private set; }

    public DateTime SavedAt { get; }

    public WorkbookLoadResult? Recover()
    {
        HasRecoverable = false;
        return WorkbookService.Open(_store, _autoSave.AutoSavePath).Result;
    }

    public void Discard()
    {
        HasRecoverable = false;
        _autoSave.Clear();
    }
}
