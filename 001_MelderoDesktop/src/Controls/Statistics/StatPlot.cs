/*
 * Draws a chart from a StatPlotData description in an Avalonia control. Render fills the surface,
 * then maps data coordinates into an inset plot area through the local P function. It draws grid
 * lines, tick labels and the x axis first, then bars, the line with its shaded region, points and
 * the box, all clipped to that area. Ticks picks round step values, Label formats and places each
 * number, and DrawShade builds the filled region under the line. Changing the plot or any brush
 * property triggers a redraw.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Meldero.Desktop.Controls.Statistics;

/// <summary>One point of a curve or scatter.</summary>
public readonly record struct StatXY(double X, double Y);

/// <summary>One bar, from X <see cref="From"/> to <see cref="To"/>, <see cref="Height"/> high.</summary>
public readonly record struct StatBar(double From, double To, double Height);

/// <summary>The five figures of a box plot.</summary>
public sealed record StatBox(double Min, double Q1, double Median, double Q3, double Max);

/// <summary>What a statistics plot draws: a line, bars, points or a box over fixed axis bounds, with an optional shaded x range under the line.</summary>
public sealed class StatPlotData
{
    public IReadOnlyList<StatXY>? Line { get; init; }
    public IReadOnlyList<StatXY>? Points { get; init; }
    public IReadOnlyList<StatBar>? Bars { get; init; }
    public StatBox? Box { get; init; }
    /// <summary>
    /// For bars only To matters: a bar whose midpoint lies at or left of To gets the full accent
    /// fill; for the line, From and To bound the filled region.
    /// </summary>
    public (double From, double To)? Shade { get; init; }
    /// <summary>
    /// The bounds must satisfy XMax &gt; XMin and YMax &gt; YMin, or Render draws only the surface.
    /// </summary>
    public double XMin { get; init; }
    public double XMax { get; init; }
    public double YMin { get; init; }
    public double YMax { get; init; }
}

/// <summary>Draws a <see cref="StatPlotData"/> with axes, a few ticks and the design's brushes.</summary>
public class StatPlot : Control
{
    public static readonly StyledProperty<StatPlotData?> PlotProperty = AvaloniaProperty.Register<StatPlot, StatPlotData?>(nameof(Plot));
    public static readonly StyledProperty<IBrush?> InkBrushProperty = AvaloniaProperty.Register<StatPlot, IBrush?>(nameof(InkBrush), Brushes.Black);
    public static readonly StyledProperty<IBrush?> InkDimBrushProperty = AvaloniaProperty.Register<StatPlot, IBrush?>(nameof(InkDimBrush), Brushes.Gray);
    public static readonly StyledProperty<IBrush?> LineBrushProperty = AvaloniaProperty.Register<StatPlot, IBrush?>(nameof(LineBrush), Brushes.LightGray);
    public static readonly StyledProperty<IBrush?> AccentBrushProperty = AvaloniaProperty.Register<StatPlot, IBrush?>(nameof(AccentBrush), Brushes.SteelBlue);
    public static readonly StyledProperty<IBrush?> AccentSoftBrushProperty = AvaloniaProperty.Register<StatPlot, IBrush?>(nameof(AccentSoftBrush), Brushes.LightSteelBlue);
    /// <summary>
    /// It has no default, so with none set the background is left unfilled.
    /// </summary>
    public static readonly StyledProperty<IBrush?> SurfaceBrushProperty = AvaloniaProperty.Register<StatPlot, IBrush?>(nameof(SurfaceBrush));

    static StatPlot()
    {
        // Any change to these properties invalidates the visual, so Render runs again.
        AffectsRender<StatPlot>(PlotProperty, InkBrushProperty, InkDimBrushProperty, LineBrushProperty,
            AccentBrushProperty, AccentSoftBrushProperty, SurfaceBrushProperty);
    }

    public StatPlotData? Plot { get => GetValue(PlotProperty); set => SetValue(PlotProperty, value); }
    public IBrush? InkBrush { get => GetValue(InkBrushProperty); set => SetValue(InkBrushProperty, value); }
    public IBrush? InkDimBrush { get => GetValue(InkDimBrushProperty); set => SetValue(InkDimBrushProperty, value); }
    public IBrush? LineBrush { get => GetValue(LineBrushProperty); set => SetValue(LineBrushProperty, value); }
    public IBrush? AccentBrush { get => GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
    public IBrush? AccentSoftBrush { get => GetValue(AccentSoftBrushProperty); set => SetValue(AccentSoftBrushProperty, value); }
    public IBrush? SurfaceBrush { get => GetValue(SurfaceBrushProperty); set => SetValue(SurfaceBrushProperty, value); }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        if (SurfaceBrush is not null)
            context.FillRectangle(SurfaceBrush, bounds);
        var plot = Plot;
        // Empty or inverted ranges would make P divide by zero or a negative width, so nothing is
        // plotted.
        if (plot is null || plot.XMax <= plot.XMin || plot.YMax <= plot.YMin)
            return;

        // Room for the tick labels on the left and below.
        var area = new Rect(bounds.X + 46, bounds.Y + 50, Math.Max(1, bounds.Width - 70), Math.Max(1, bounds.Height - 100));
        // Data-to-pixel mapping with y flipped so YMin sits at the bottom; with XMin 0, XMax 10,
        // area.X 46 and width 100, x = 5 maps to 96.
        Point P(double x, double y) => new(
            area.X + (x - plot.XMin) / (plot.XMax - plot.XMin) * area.Width,
            area.Bottom - (y - plot.YMin) / (plot.YMax - plot.YMin) * area.Height);

        var gridPen = new Pen(LineBrush, 1);
        var axisPen = new Pen(InkDimBrush, 1);
        foreach (var x in Ticks(plot.XMin, plot.XMax))
        {
            context.DrawLine(gridPen, P(x, plot.YMin), P(x, plot.YMax));
            // X labels sit 4 pixels below the plot's bottom edge, centred on their grid line.
            Label(context, x, P(x, plot.YMin) + new Point(0, 4), centre: true);
        }
        foreach (var y in Ticks(plot.YMin, plot.YMax))
        {
            context.DrawLine(gridPen, P(plot.XMin, y), P(plot.XMax, y));
            // Y labels end 6 pixels left of the area and are raised 7 pixels so the 10.5-size text
            // sits about level with its grid line.
            Label(context, y, P(plot.XMin, y) + new Point(-6, -7), centre: false);
        }
        // The axis runs along y = 0 when the range reaches zero, otherwise along YMin, matching
        // the baseline DrawShade uses.
        context.DrawLine(axisPen, P(plot.XMin, Math.Max(plot.YMin, 0)), P(plot.XMax, Math.Max(plot.YMin, 0)));

        // The clip is one pixel larger than the area so strokes along its edges are not cut in
        // half.
        using (context.PushClip(area.Inflate(1)))
        {
            if (plot.Bars is { } bars)
            {
                var barPen = new Pen(AccentBrush, 1.2);
                foreach (var bar in bars)
                {
                    // The 1e-9 margin keeps a midpoint equal to To despite rounding; a bar from 2
                    // to 4 has midpoint 3 and is filled when To is 3.
                    var shaded = plot.Shade is { } s && bar.From + (bar.To - bar.From) / 2 <= s.To + 1e-9;
                    context.DrawRectangle(shaded ? AccentBrush : AccentSoftBrush, barPen, new Rect(P(bar.From, bar.Height), P(bar.To, 0)));
                }
            }

            if (plot.Line is { Count: > 1 } line)
            {
                // The shade is drawn before the stroke so the line stays on top of it.
                if (plot.Shade is { } shade)
                    DrawShade(context, line, shade, P, plot);
                var geometry = new StreamGeometry();
                using (var g = geometry.Open())
                {
                    g.BeginFigure(P(line[0].X, line[0].Y), false);
                    foreach (var p in line.Skip(1))
                        g.LineTo(P(p.X, p.Y));
                    g.EndFigure(false);
                }
                context.DrawGeometry(null, new Pen(AccentBrush, 2.2), geometry);
            }

            if (plot.Points is { } points)
                foreach (var p in points)
                    context.DrawEllipse(AccentSoftBrush, new Pen(InkBrush, 1.2), P(p.X, p.Y), 4, 4);

            // The box is centred vertically and is a third of the y range tall; for Y 0 to 6, mid
            // is 3, half is 1, the box spans 2 to 4 and the end caps span 2.5 to 3.5.
            if (plot.Box is { } box)
            {
                var mid = (plot.YMin + plot.YMax) / 2;
                var half = (plot.YMax - plot.YMin) / 6;
                var pen = new Pen(InkBrush, 1.4);
                context.DrawRectangle(AccentSoftBrush, new Pen(AccentBrush, 1.6), new Rect(P(box.Q1, mid + half), P(box.Q3, mid - half)));
                context.DrawLine(new Pen(AccentBrush, 2.4), P(box.Median, mid + half), P(box.Median, mid - half));
                context.DrawLine(pen, P(box.Min, mid), P(box.Q1, mid));
                context.DrawLine(pen, P(box.Q3, mid), P(box.Max, mid));
                context.DrawLine(pen, P(box.Min, mid + half / 2), P(box.Min, mid - half / 2));
                context.DrawLine(pen, P(box.Max, mid + half / 2), P(box.Max, mid - half / 2));
            }
        }
    }

    /// <summary>The area under the line between the shade's ends, closed along the x axis.</summary>
    private void DrawShade(DrawingContext context, IReadOnlyList<StatXY> line, (double From, double To) shade,
        Func<double, double, Point> p, StatPlotData plot)
    {
        // Only samples inside the range are used and nothing is interpolated, so the region starts
        // and ends at the first and last sample inside it.
        var inside = line.Where(q => q.X >= shade.From && q.X <= shade.To).ToList();
        // At least two samples are needed to enclose any area.
        if (inside.Count < 2)
            return;
        var baseY = Math.Max(plot.YMin, 0);
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            // The closed figure starts on the baseline under the first sample, runs through the
            // samples and drops back to the baseline under the last one.
            g.BeginFigure(p(inside[0].X, baseY), true);
            foreach (var q in inside)
                g.LineTo(p(q.X, q.Y));
            g.LineTo(p(inside[^1].X, baseY));
            g.EndFigure(true);
        }
        context.DrawGeometry(AccentSoftBrush, null, geometry);
    }

    private void Label(DrawingContext context, double value, Point at, bool centre)
    {
        // Rounding to 6 places removes floating noise before at most 4 decimals are shown, so
        // 0.30000000000000004 prints as 0.3; a hyphen becomes a true minus sign, as in −2.5.
        var text = new FormattedText(Math.Round(value, 6).ToString("0.####", CultureInfo.InvariantCulture).Replace('-', '−'),
            CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 10.5, InkDimBrush);
        // Centred text is shifted left by half its width; otherwise it is right-aligned so it ends
        // at the point.
        context.DrawText(text, centre ? at - new Point(text.Width / 2, 0) : at - new Point(text.Width, 0));
    }

    /// <summary>About five round tick values between the bounds.</summary>
    private static IEnumerable<double> Ticks(double min, double max)
    {
        // The step is the smallest of 1, 2, 5 or 10 times the power of ten at or below a fifth of
        // the range; for 0 to 7, raw is 1.4, the magnitude is 1 and the step is 2.
        var raw = (max - min) / 5;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var step = new[] { 1d, 2, 5, 10 }.Select(m => m * magnitude).First(s => s >= raw);
        // Starts at the first multiple of the step at or above min, and the tolerance keeps max
        // itself despite accumulated error; 0 to 7 yields 0, 2, 4, 6.
        for (var t = Math.Ceiling(min / step) * step; t <= max + step * 1e-9; t += step)
            yield return Math.Abs(t) < step * 1e-9 ? 0 : t;
    }
}
