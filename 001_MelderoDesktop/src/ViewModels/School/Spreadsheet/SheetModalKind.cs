namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

/// <summary>A modal's kind (spec §5.1) — a scrim/centered card with its own closed/saved/nameTaken state
/// machine, the spec's own distinct concept from a floating dropdown panel. See
/// SpreadsheetViewModel.OpenModal/SaveSequenceAsync/CommitStoreEntryAsync for the wiring.</summary>
public enum SheetModalKind { None, Sequence, Store, CsvImport }
