/*
 * Builds the spreadsheet's file services over a "Spreadsheet" subfolder of the data folder. The
 * autosave service and the recovery coordinator share one store, so recovery looks in the folder
 * autosave writes to.
 */
using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels.School.Spreadsheet;

namespace Meldero.Desktop.Spreadsheet;

/// <summary>Makes the spreadsheet's file services over a folder of the user's data folder.</summary>
public static class SpreadsheetFiles
{
    public static SpreadsheetFileServices Create(string dataFolder, ISettingsStore settings, ISpreadsheetFilePicker? picker = null)
    {
        var store = new WorkbookFileStore(Path.Combine(dataFolder, "Spreadsheet"));
        var autoSave = new SpreadsheetAutoSaveService(store);
        // The coordinator checks for a leftover autosave as soon as it is constructed here, and a
        // null picker falls back to the Avalonia dialogs.
        return new SpreadsheetFileServices(store, autoSave, settings, picker ?? new AvaloniaSpreadsheetFilePicker(),
            new SpreadsheetRecoveryCoordinator(store, autoSave));
    }
}
