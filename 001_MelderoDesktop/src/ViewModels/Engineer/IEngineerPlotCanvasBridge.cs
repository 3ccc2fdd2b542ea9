/*
 * Link from the engineering plot view model to its canvas: read the viewport, set tool, trace and
 * window.
 */
using Meldero.Desktop.Controls.Plot;

namespace Meldero.Desktop.ViewModels.Engineer;

public interface IEngineerPlotCanvasBridge
{
    PlotViewport Viewport { get; }
    void SetTool(PlotTool tool);
    void SetTrace(int seriesIndex, double parameter);
    void SetWorldWindow(double xMin, double xMax, double yMin, double yMax);
}
