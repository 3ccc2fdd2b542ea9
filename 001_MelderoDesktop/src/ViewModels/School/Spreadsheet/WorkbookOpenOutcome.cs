namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

/// <summary>
/// The outcome of one <see cref="WorkbookService.Open"/> call — see <see cref="WorkbookProbe"/>'s own
/// class-level summary for how these feed Hub §5.4's own save-state flag for a given open's result.
/// </summary>
public enum WorkbookOpenOutcome { Opened, OpenedWithWarning, Error, NotConfigured }
