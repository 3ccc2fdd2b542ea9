/*
 * Routes the plot canvas's trace and solve events to the graph view model, and hands the canvas to
 * each view model assigned as DataContext.
 */
using Avalonia.Controls;
using Meldero.Desktop.ViewModels.School;

namespace Meldero.Desktop.Views.School;

/// <summary>Graph &amp; Table; its <see cref="Controls.Plot.PlotCanvas"/> is the view model's <see cref="IGraphCanvasBridge"/>.</summary>
public partial class SchoolGraphView : UserControl
{
    public SchoolGraphView()
    {
        InitializeComponent();
        // Events do nothing while DataContext is not a SchoolGraphViewModel.
        Canvas.Traced += (_, x) => (DataContext as SchoolGraphViewModel)?.TraceAt(x);
        Canvas.SolveRequested += (_, range) => (DataContext as SchoolGraphViewModel)?.Solve(range.From, range.To);
        // Re-attaches on every DataContext change, so a replaced view model receives the same
        // canvas.
        DataContextChanged += (_, _) => (DataContext as SchoolGraphViewModel)?.AttachCanvas(Canvas);
    }
}
