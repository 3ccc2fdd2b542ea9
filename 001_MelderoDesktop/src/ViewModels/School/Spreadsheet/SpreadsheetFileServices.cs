/*
 * Holds the spreadsheet's persistence collaborators as read-only properties fixed at construction.
 * The constructor rejects a null file store, auto-save service, settings store or picker, while
 * the recovery coordinator may be omitted and stay null.
 */
namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

using Meldero.Desktop.Settings;
using Meldero.Desktop.Spreadsheet;

/// <summary>
/// The file-persistence collaborators bundled for <see cref="SpreadsheetViewModel"/>
/// into one object.
/// </summary>
public sealed class SpreadsheetFileServices
{
    public SpreadsheetFileServices(
        WorkbookFileStore fileStore,
        SpreadsheetAutoSaveService autoSave,
        ISettingsStore settings,
        ISpreadsheetFilePicker picker,
        SpreadsheetRecoveryCoordinator? recovery = null)
    {
        // Each check throws at construction rather than at first use, so code reading these four
        // properties can rely on them being non-null.
        FileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
        AutoSave = autoSave ?? throw new ArgumentNullException(nameof(autoSave));
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        Picker = picker ?? throw new ArgumentNullException(nameof(picker));
        // Not checked, so callers must test this one for null before use.
        Recovery = recovery;
    }

    public WorkbookFileStore FileStore { get; }

    public SpreadsheetAutoSaveService AutoSave { get; }

    public ISettingsStore Settings { get; }

    public ISpreadsheetFilePicker Picker { get; }

    /// <summary>The crash-recovery coordinator; <see langword="null"/> when the workbook
    /// runs without restart-persistence.</summary>
    public SpreadsheetRecoveryCoordinator? Recovery { get; }
}
