namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>
/// The plot card's three pointer modes: a trace reads the f(t)
/// curves at one parameter, a zoom box window-draws the picture, and gSolve
/// intersects two curves inside one window - two grids become a zero. Each
/// mode dispatches to PlotViewport (consumed unedited).
/// </summary>
public enum PlotToolMode
{
    /// <summary>
    /// Each mode forwards to PlotViewport, which this layer uses without editing it.
    /// </summary>
    Trace,
    Zoom,
    GSolve,
}
