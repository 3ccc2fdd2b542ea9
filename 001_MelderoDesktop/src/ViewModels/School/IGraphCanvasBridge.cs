using Meldero.Desktop.Controls.Plot;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>The 2D graph canvas as the view model sees it — its viewport, the active tool and the trace point.</summary>
public interface IGraphCanvasBridge
{
    /// <summary>
    /// Read-only here; the view model moves the plot through SetTool and SetTrace, never by
    /// replacing the viewport.
    /// </summary>
    PlotViewport Viewport { get; }
    void SetTool(PlotTool tool);
    /// <summary>
    /// The trace point is a series index plus an x in world units.
    /// </summary>
    void SetTrace(int seriesIndex, double worldX);
}
