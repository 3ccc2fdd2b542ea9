namespace Meldero.Desktop.ViewModels.School.Inequality;
/// <summary>The smart detector's seven registers [I1].</summary>
public enum InequalityMode { Linear, Quadratic, Polynomial, Rational, Absolute, Compound, Numeric }

/// <summary>The compound's joining connective — between, not per-row [I4].</summary>
public enum CompoundJoin { And, Or }

/// <summary>The notation standard behind the neutral sign control [I5].</summary>
public enum NotationRegion { Uk, Us }
