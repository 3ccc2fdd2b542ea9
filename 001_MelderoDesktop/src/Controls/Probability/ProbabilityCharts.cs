using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Meldero.Desktop.Simulation;
using Meldero.Engine.Leibniz.Simulation;

namespace Meldero.Desktop.Controls.Probability;

/// <summary>A ball at rest on the Galton board: its slot (0 = far left) and its height in the slot's stack.</summary>
public readonly record struct BallPosition(int Slot, int Level);

/// <summary>One bar: its label, its observed height, its theory mark (if any) and its colour.</summary>
public sealed record ProbBarItem(string Label, double Observed, double? Theory, IBrush Brush);

/// <summary>Shared drawing helpers of the probability charts.</summary>
public abstract class ProbabilityChartBase : Control
{
    protected static readonly Typeface Face = new(FontFamily.Default);

    protected IBrush Ink => this.FindResource("brush.ink.dim") as IBrush ?? Brushes.Gray;

    protected IBrush Line => this.FindResource("brush.line") as IBrush ?? Brushes.LightGray;

    protected void Text(DrawingContext context, string text, Point at, double size = 10.5, bool centre = true)
    {
        var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, size, Ink);
        context.DrawText(formatted, centre ? new Point(at.X - formatted.Width / 2, at.Y) : at);
    }

    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 400 : availableSize.Width, double.IsInfinity(availableSize.Height) ? 220 : Math.Min(availableSize.Height, 220));
}

/// <summary>Observed bars with their theory marks (a dark tick across each bar), or a histogram without theory.</summary>
public class OutcomeBars : ProbabilityChartBase
{
    public static readonly StyledProperty<IReadOnlyList<ProbBarItem>?> ItemsProperty =
        AvaloniaProperty.Register<OutcomeBars, IReadOnlyList<ProbBarItem>?>(nameof(Items));

    static OutcomeBars() => AffectsRender<OutcomeBars>(ItemsProperty);

    public IReadOnlyList<ProbBarItem>? Items { get => GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); }

    public override void Render(DrawingContext context)
    {
        if (Bounds.Width < 24 || Bounds.Height < 24) return;
        var items = Items;
        if (items is null || items.Count == 0) return;
        var w = Bounds.Width;
        var h = Bounds.Height - 18;
        var top = items.Max(i => Math.Max(i.Observed, i.Theory ?? 0));
        if (top <= 0) top = 1;
        var slot = w / items.Count;
        var bar = Math.Max(1, slot * 0.7);
        var theoryPen = new Pen(this.FindResource("brush.ink") as IBrush ?? Brushes.Black, 2);
        context.DrawLine(new Pen(Line, 1), new Point(0, h), new Point(w, h));
        for (var i = 0; i < items.Count; i++)
        {
            var x = i * slot + (slot - bar) / 2;
            var bh = items[i].Observed / top * (h - 4);
            context.FillRectangle(items[i].Brush, new Rect(x, h - bh, bar, bh));
            if (items[i].Theory is { } t)
            {
                var ty = h - t / top * (h - 4);
                context.DrawLine(theoryPen, new Point(x - 2, ty), new Point(x + bar + 2, ty));
            }
            if (items.Count <= 12 || i % (items.Count / 6) == 0)
                Text(context, items[i].Label, new Point(x + bar / 2, h + 3));
        }
    }
}

/// <summary>The running relative frequency against the number of trials (log scale), with the theory line.</summary>
public class ConvergenceChart : ProbabilityChartBase
{
    public static readonly StyledProperty<IReadOnlyList<ConvergencePoint>?> PointsProperty =
        AvaloniaProperty.Register<ConvergenceChart, IReadOnlyList<ConvergencePoint>?>(nameof(Points));

    public static readonly StyledProperty<double?> TheoryProperty =
        AvaloniaProperty.Register<ConvergenceChart, double?>(nameof(Theory));

    static ConvergenceChart() => AffectsRender<ConvergenceChart>(PointsProperty, TheoryProperty);

    public IReadOnlyList<ConvergencePoint>? Points { get => GetValue(PointsProperty); set => SetValue(PointsProperty, value); }

    public double? Theory { get => GetValue(TheoryProperty); set => SetValue(TheoryProperty, value); }

    public override void Render(DrawingContext context)
    {
        if (Bounds.Width < 24 || Bounds.Height < 24) return;
        var points = Points;
        if (points is null || points.Count == 0) return;
        var w = Bounds.Width;
        var h = Bounds.Height - 18;
        var maxLog = Math.Max(1, Math.Log10(points[^1].Trials));
        Point At(long n, double y) => new(Math.Log10(Math.Max(1, n)) / maxLog * w, h - y * h);
        context.DrawLine(new Pen(Line, 1), new Point(0, h), new Point(w, h));
        if (Theory is { } t)
            context.DrawLine(new Pen(Ink, 1, new DashStyle([4, 3], 0)), At(1, t), At(points[^1].Trials, t));
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(At(points[0].Trials, (double)points[0].Estimate), false);
            foreach (var p in points.Skip(1)) g.LineTo(At(p.Trials, (double)p.Estimate));
            g.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(this.FindResource("brush.accent") as IBrush ?? Brushes.Coral, 1.6), geometry);
        for (long n = 1; n <= points[^1].Trials; n *= 10)
            Text(context, n.ToString(CultureInfo.InvariantCulture), new Point(Math.Clamp(At(n, 0).X, 8, Math.Max(8, w - 12)), h + 3));
    }
}

/// <summary>A Galton board: its pins, the balls resting in the slots, and the binomial outline they fill towards.</summary>
public class GaltonBoard : ProbabilityChartBase
{
    public static readonly StyledProperty<GaltonDisplay?> DisplayProperty =
        AvaloniaProperty.Register<GaltonBoard, GaltonDisplay?>(nameof(Display));

    static GaltonBoard() => AffectsRender<GaltonBoard>(DisplayProperty);

    public GaltonDisplay? Display { get => GetValue(DisplayProperty); set => SetValue(DisplayProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => base.MeasureOverride(availableSize).WithHeight(300);

    public override void Render(DrawingContext context)
    {
        if (Bounds.Width < 24 || Bounds.Height < 24) return;
        if (Display is not { } d) return;
        var w = Bounds.Width;
        var h = Bounds.Height;
        var slots = d.Rows + 1;
        var slotW = w / slots;
        var pinsH = h * 0.4;
        var rowH = pinsH / (d.Rows + 1);
        for (var r = 0; r < d.Rows; r++)
            for (var k = 0; k <= r; k++)
                context.DrawEllipse(Ink, null, new Point(w / 2 + (k - r / 2.0) * slotW, (r + 1) * rowH), 2, 2);
        var floor = h - 2;
        var stackH = floor - pinsH - 8;
        // The balls of a slot fill it row by row, as many to a row as the fullest slot needs to fit.
        var maxLevel = d.Balls.Count == 0 ? 1 : d.Balls.Max(b => b.Level) + 1;
        var ball = Math.Min(slotW / 2 * 0.9, Math.Sqrt(slotW * stackH / (4.0 * maxLevel)));
        var perRow = Math.Max(1, (int)(slotW / (2 * ball)));
        var fill = this.FindResource("brush.accent") as IBrush ?? Brushes.Coral;
        foreach (var b in d.Balls)
            context.DrawEllipse(fill, null, new Point(b.Slot * slotW + (b.Level % perRow + 0.5) * slotW / perRow,
                floor - (b.Level / perRow + 0.5) * ball * 2), ball * 0.9, ball * 0.9);
        for (var s = 1; s < slots; s++)
            context.DrawLine(new Pen(Line, 1), new Point(s * slotW, pinsH + 8), new Point(s * slotW, floor));
        if (d.Balls.Count == 0 || d.BinomialBins.Count < slots) return;
        // The binomial outline: the stack height each slot would have if the balls followed theory exactly.
        var outline = new StreamGeometry();
        using (var g = outline.Open())
        {
            for (var s = 0; s < slots; s++)
            {
                var p = new Point((s + 0.5) * slotW, floor - d.BinomialBins[s] * d.Balls.Count / perRow * ball * 2);
                if (s == 0) g.BeginFigure(p, false); else g.LineTo(p);
            }
            g.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(this.FindResource("brush.ink") as IBrush ?? Brushes.Black, 1.4), outline);
    }
}

/// <summary>A spinner: its sectors by weight, each in its colour.</summary>
public class SpinnerWheel : ProbabilityChartBase
{
    public static readonly StyledProperty<IReadOnlyList<ProbBarItem>?> SectorsProperty =
        AvaloniaProperty.Register<SpinnerWheel, IReadOnlyList<ProbBarItem>?>(nameof(Sectors));

    static SpinnerWheel() => AffectsRender<SpinnerWheel>(SectorsProperty);

    public IReadOnlyList<ProbBarItem>? Sectors { get => GetValue(SectorsProperty); set => SetValue(SectorsProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(160, 160);

    public override void Render(DrawingContext context)
    {
        if (Bounds.Width < 24 || Bounds.Height < 24) return;
        var sectors = Sectors;
        var total = sectors?.Sum(s => s.Observed) ?? 0;
        if (sectors is null || total <= 0) return;
        var c = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var r = Math.Min(c.X, c.Y) - 2;
        var start = -Math.PI / 2;
        foreach (var s in sectors)
        {
            var sweep = s.Observed / total * 2 * Math.PI;
            if (sweep <= 0) continue;
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(c, true);
                ctx.LineTo(new Point(c.X + r * Math.Cos(start), c.Y + r * Math.Sin(start)));
                ctx.ArcTo(new Point(c.X + r * Math.Cos(start + sweep), c.Y + r * Math.Sin(start + sweep)), new Size(r, r), 0,
                    sweep > Math.PI, SweepDirection.Clockwise);
                ctx.EndFigure(true);
            }
            context.DrawGeometry(s.Brush, new Pen(Brushes.White, 1.5), g);
            start += sweep;
        }
    }
}
