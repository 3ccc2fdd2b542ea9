namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

/// <summary>The spreadsheet import-CSV delimiter choices (spec §8.11) — comma, tab, semicolon.</summary>
public enum SheetCsvDelimiter { Comma, Tab, Semicolon }
