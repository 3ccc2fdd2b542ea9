using Avalonia.Controls;
using Meldero.Desktop.Controls.Plot;
using Meldero.Desktop.ViewModels.Engineer;

namespace Meldero.Desktop.Views.Engineer;

/// <summary>The Plot surface; its canvas is the view model's <see cref="IEngineerPlotCanvasBridge"/>.</summary>
public partial class EngineerPlotView : UserControl, IEngineerPlotCanvasBridge
{
    public EngineerPlotView()
    {
        InitializeComponent();
        Canvas.Traced += (_, x) => (DataContext as EngineerPlotViewModel)?.TraceAt(x);
        Canvas.SolveRequested += (_, range) => (DataContext as EngineerPlotViewModel)?.Solve(range.From, range.To);
        DataContextChanged += (_, _) =>
        {
            if (DataContext is EngineerPlotViewModel vm)
            {
                vm.Canvas = this;
                SetTool(EngineerPlotViewModel.ToPlotTool(vm.Tool));
            }
        };
    }

    public PlotViewport Viewport => Canvas.Viewport;

    public void SetTool(PlotTool tool) => Canvas.Tool = tool;

    /// <summary>The trace point is drawn from the view model's TracePoint; the canvas only repaints.</summary>
    public void SetTrace(int seriesIndex, double parameter) => Canvas.InvalidateVisual();

    public void SetWorldWindow(double xMin, double xMax, double yMin, double yMax) => Canvas.Viewport.SetWindow(xMin, xMax, yMin, yMax);
}
