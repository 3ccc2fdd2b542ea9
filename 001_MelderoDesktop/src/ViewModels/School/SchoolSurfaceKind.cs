namespace Meldero.Desktop.ViewModels.School;

/// <summary>
/// The kind of School tool surface the rail is currently on.
///
/// A concrete <c>SchoolToolViewModel</c> (the Probability canvas, and later the other tools)
/// always reports a kind. <c>CalculatorAppViewModel</c>'s four curated panels (Equation /
/// Inequality / Statistics / Distribution) keep reporting <see langword="null"/> — the rail
/// keeps no CALCULATE pill of its own, and the shell's home control doubles as its "Calculate"
/// (see <c>ShellToolRailViewModel.EnsureFamilyCalculateTargets</c>).
/// </summary>
public enum SchoolSurfaceKind
{
    /// <summary>
    /// Each name matches the SchoolIcons constant of the same name, and no member matches More.
    /// Values are implicit, so inserting a member renumbers every member after it.
    /// </summary>
    Home, Calculate, GraphTable, Statistics, Distribution, Spreadsheet,
    Equation, Inequality, BaseN, Graph3D, Recursion, Geometry, ProbSim,
    Percents, Database, Python, Financial, Settings
}
