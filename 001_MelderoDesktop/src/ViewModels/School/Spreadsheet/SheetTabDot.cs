namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

/// <summary>The mode dot shown on a saved-workspace-sheet tab (spec §1.3) — also echoed as the
/// StatusBar's own SHEET row mode dot.</summary>
public enum SheetTabDot { None, Accent, Secondary }
