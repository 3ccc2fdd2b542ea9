namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

/// <summary>
/// The outcome of one <see cref="WorkbookService.SaveSequences"/>/<see cref="WorkbookService.SaveStrings"/>
/// call — see SpreadsheetViewModel's own <c>RefreshWorkbookProbe</c>/<c>SaveSequenceAsync</c> comments
/// on how the app distinguishes a genuine expected recovery state from a real failure.
/// </summary>
public enum WorkbookSaveOutcome { Saved, ExternalChange, Error, NotConfigured }
