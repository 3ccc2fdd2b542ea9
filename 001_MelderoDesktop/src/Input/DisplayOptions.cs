/*
 * Option sets for the display: digit grouping, notation modes, exact-result forms and precision
 * levels.
 */
namespace Meldero.Desktop.Input;

public enum DigitGrouping { Comma, Dot, Space, None }
public enum DisplayNumberMode { Norm, Fix }
public enum EngineerDisplayMode { Norm, Eng, Sci }
public enum ExactResultKind { Integer, Fraction, Surd }
public enum PrecisionMode { Unspecified, Simple, School, Engineer }
