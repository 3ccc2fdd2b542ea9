using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Meldero.Desktop.ViewModels.School.Spreadsheet;
using Meldero.Engine.Spreadsheet.Charts;

namespace Meldero.Desktop.Controls.Spreadsheet;

/// <summary>Draws the chart pane's histogram bars or scatter points (with the regression line when it shows).</summary>
public sealed class SheetChartControl : Control
{
    public static readonly StyledProperty<SheetChartData?> DataProperty =
        AvaloniaProperty.Register<SheetChartControl, SheetChartData?>(nameof(Data));

    private static readonly Typeface Face = new(FontFamily.Default);

    static SheetChartControl() => AffectsRender<SheetChartControl>(DataProperty);

    public SheetChartData? Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }

    private IBrush Brush(string key, IBrush fallback)
        => this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : fallback;

    public override void Render(DrawingContext context)
    {
        var accent = Brush("brush.accent", Brushes.SteelBlue);
        var dim = Brush("brush.ink.dim", Brushes.Gray);
        var plot = new Rect(Bounds.Size).Deflate(new Thickness(28, 8, 8, 22));
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (Data is not { } data || plot.Width <= 0 || plot.Height <= 0) return;
        var axis = new Pen(dim, 1);
        context.DrawLine(axis, plot.BottomLeft, plot.BottomRight);
        context.DrawLine(axis, plot.BottomLeft, plot.TopLeft);

        if (data.Type == ChartType.Histogram && data.Bars.Count > 0)
        {
            int max = Math.Max(1, data.Bars.Max(b => b.Count));
            double width = plot.Width / data.Bars.Count;
            for (int i = 0; i < data.Bars.Count; i++)
            {
                var (label, count) = data.Bars[i];
                double h = plot.Height * count / max;
                var bar = new Rect(plot.X + i * width + 2, plot.Bottom - h, Math.Max(1, width - 4), h);
                context.FillRectangle(accent, bar);
                Text(context, count.ToString(CultureInfo.InvariantCulture), new Point(bar.Center.X, bar.Y - 12), dim);
                Text(context, label, new Point(bar.Center.X, plot.Bottom + 4), dim);
            }
            return;
        }

        if (data.Points.Count == 0) return;
        double x0 = data.Points.Min(p => p.X), x1 = data.Points.Max(p => p.X);
        double y0 = data.Points.Min(p => p.Y), y1 = data.Points.Max(p => p.Y);
        if (x1 == x0) { x0 -= 1; x1 += 1; }
        if (y1 == y0) { y0 -= 1; y1 += 1; }
        Point Map(double x, double y) => new(plot.X + (x - x0) / (x1 - x0) * plot.Width, plot.Bottom - (y - y0) / (y1 - y0) * plot.Height);
        foreach (var (x, y) in data.Points)
            context.DrawEllipse(accent, null, Map(x, y), 4, 4);
        if (data.Line is { } line)
            context.DrawLine(new Pen(Brush("brush.neg", Brushes.OrangeRed), 2),
                Map(x0, line.Slope * x0 + line.Intercept), Map(x1, line.Slope * x1 + line.Intercept));
        Text(context, x0.ToString("G4", CultureInfo.CurrentCulture), new Point(plot.X, plot.Bottom + 4), dim);
        Text(context, x1.ToString("G4", CultureInfo.CurrentCulture), new Point(plot.Right, plot.Bottom + 4), dim);
        Text(context, y1.ToString("G4", CultureInfo.CurrentCulture), new Point(plot.X - 14, plot.Y), dim);
    }

    private static void Text(DrawingContext context, string text, Point centre, IBrush brush)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 10, brush);
        context.DrawText(formatted, new Point(centre.X - formatted.Width / 2, centre.Y));
    }
}
