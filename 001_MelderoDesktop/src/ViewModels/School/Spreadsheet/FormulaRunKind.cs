namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

/// <summary>
/// Spec §2.4's four formula-display context-menu color pairs — Plain (operator/punctuation,
/// context-dependent), Equals, Reference, Caret. Plain is NOT default body text — it reads
/// primary-on-navy/control-dim when the selected cell's expanded alternative matches this
/// range's canonical spelling, accent otherwise. X2's course-backed casing/locale refinement:
/// digits/decimal/name-letters inside a *built-in/external function call* read blue, never
/// yellow (the collapsed form's name was never highlighted either).
/// </summary>
public enum FormulaRunKind { Plain, Equals, Reference, Caret }
