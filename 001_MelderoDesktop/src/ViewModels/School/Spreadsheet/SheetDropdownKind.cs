namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

/// <summary>A formula-bar/grid floating panel's kind (spec §5.1) — drives
/// SpreadsheetViewModel's own IsDropdownOpen/OpenDropdown/CloseDropdown
/// state machine, the narrower of the spec's own two dropdown/modal concepts.</summary>
public enum SheetDropdownKind { None, PasteSpecial, Sort, InsertDelete, Csv }
