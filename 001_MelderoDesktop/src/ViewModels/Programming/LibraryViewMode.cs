namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// Khipu's four view modes (gui_specification.md section 6.2): compact rows,
/// denser rows, larger cards, and two-pane browse-then-preview. The selection is
/// local presentation state; reopening the library keeps the last choice.
/// </summary>
public enum LibraryViewMode { Rows, Dense, Cards, TwoPane }
