namespace Meldero.Engine.Spreadsheet.Charts;

/// <summary>
/// The five chart types. A chart binding remembers which one to draw by this name rather than by
/// storing a delegate on the cell.
/// </summary>
public enum ChartType
{
    /// <summary>
    /// A histogram — one selected variable, binned.</summary>
    Histogram,
    /// <summary>
    /// A boxplot — one selected variable, summarised as five numbers.</summary>
    BoxPlot,
    /// <summary>
    /// A bar chart — one selected variable, one bar per value in the given order.</summary>
    Bar,
    /// <summary>
    /// A scatter plot — two selected variables, one point per pair.</summary>
    Scatter,
    /// <summary>
    /// An x→y line chart — two selected variables, connected in the data's own order.</summary>
    XYLine,
}
