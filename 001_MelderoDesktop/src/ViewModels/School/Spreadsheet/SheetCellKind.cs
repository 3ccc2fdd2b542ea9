namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

/// <summary>One grid cell's semantic state (HANDOFF_SPREADSHEET_APP.md §2.4) — independent of the generic
/// grid primitive's own selected/focused visuals.</summary>
public enum SheetCellKind { Empty, Constant, Text, Header, Formula, Error, SoftError, Fraction, Editing }
