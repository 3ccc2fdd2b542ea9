namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// A line's treatment in the import review (csl/exec-containers.md §2.3):
/// Ok saves as ordinary records; Skip rows (a record already at that source
/// and provider - the file's own round-trip copies - or a newer local
/// definition; dependency-only members ride along with none, so a reviewed
/// file cannot smuggle a record past the protected rule) and a Warn row
/// never reach the library.
/// </summary>
public enum LibraryImportStatus { Ok, Skip, Warn }
