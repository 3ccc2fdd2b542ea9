namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

/// <summary>Precedent/dependent role of a trace arrow (spec §4.2) — shapes the marker (hollow circle
/// vs. arrowhead) and color (blue vs. orange) pass.</summary>
public enum SheetDependencyRole { Precedent, Dependent }
