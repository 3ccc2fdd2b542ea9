namespace Meldero.Desktop.ViewModels.School;

/// <summary>
/// The graph surface's pointer-tool modes (architecture section 11.3): switching
/// dispatches to viewPlotterCore.mjs (PlotViewport) - a
/// window-specification for Zoom, a two-grid intersection for GSolve, a printed
/// parameter-value table for Trace, and a pointer-drawn window for Table
/// (gui_specification section 11.9) - not a new display path.
/// </summary>
public enum GraphToolMode
{
    Trace,
    Zoom,
    GSolve,
    /// <summary>
    /// Table is the one mode PlotToolMode lacks; the other three share its names.
    /// </summary>
    Table,
}
