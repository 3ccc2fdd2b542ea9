namespace Meldero.Desktop.ViewModels.School.Equation;

/// <summary>The two entry layers over the one coefficient tray [§4.3].</summary>
public enum EquationEntryMode { Grid, Type }

/// <summary>The smart detector's four fixed working tabs [§4.2 — never morphs].</summary>
public enum EquationTab { Linear, Quadratic, Polynomial, Numeric }

/// <summary>Exact ↔ Decimal display switch [§6.3].</summary>
public enum NumberDisplayMode { Exact, Decimal }

/// <summary>Cubic sign-scan heritage [F : §10.5]. Auto scans −10..10; Manual uses the editable range.</summary>
public enum NumericScanMode { Auto, Manual }

/// <summary>
/// Only three tones exist, with no error or neutral member, so every verdict has to map onto one of
/// these. The default value is Good.
/// </summary>
public enum VerdictTone { Good, Warn, Info }
