/*
 * Draws a geometry scene onto the control and forwards pointer input to the view model as world
 * points. World and screen coordinates are linked by the host's pixels per unit and view centre,
 * which fall back to 40 and the origin when the DataContext is not an IGeoCanvasHost. ToScreen and
 * ToWorld are inverses with y flipped, so world up is screen up. Render paints in layers, each
 * covering those before it: paper, grid, axes, scene objects with points last, the dashed preview,
 * branch targets, chips and the snap marker.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Meldero.Engine.Leibniz.Geometry;

namespace Meldero.Desktop.Controls.Geometry;

/// <summary>
/// The Geometry surface's drawing: grid and axes, the scene's objects (points with their labels, segments,
/// rays, lines across the view, vectors, circles and polygons), the selection, the tool's preview, the
/// branch targets, pinned chips and the snap marker. The view and the pointer go through the view model
/// (<see cref="IGeoCanvasHost"/>), in world coordinates.
/// </summary>
public class GeometryCanvas : Control
{
    public static readonly StyledProperty<GeoScene?> SceneProperty = AvaloniaProperty.Register<GeometryCanvas, GeoScene?>(nameof(Scene));
    /// <summary>
    /// Drawing never reads this value; changing it only triggers a redraw, which setting Scene to
    /// the same object again would not do.
    /// </summary>
    public static readonly StyledProperty<int> RenderVersionProperty = AvaloniaProperty.Register<GeometryCanvas, int>(nameof(RenderVersion));
    public static readonly StyledProperty<IReadOnlyList<int>?> SelectedIdsProperty = AvaloniaProperty.Register<GeometryCanvas, IReadOnlyList<int>?>(nameof(SelectedIds));
    public static readonly StyledProperty<int?> HoverIdProperty = AvaloniaProperty.Register<GeometryCanvas, int?>(nameof(HoverId));
    public static readonly StyledProperty<int?> DragIdProperty = AvaloniaProperty.Register<GeometryCanvas, int?>(nameof(DragId));
    public static readonly StyledProperty<bool> ShowGridProperty = AvaloniaProperty.Register<GeometryCanvas, bool>(nameof(ShowGrid), true);
    public static readonly StyledProperty<bool> ShowAxesProperty = AvaloniaProperty.Register<GeometryCanvas, bool>(nameof(ShowAxes), true);
    public static readonly StyledProperty<bool> ShowLegendProperty = AvaloniaProperty.Register<GeometryCanvas, bool>(nameof(ShowLegend));
    public static readonly StyledProperty<bool> SnapEnabledProperty = AvaloniaProperty.Register<GeometryCanvas, bool>(nameof(SnapEnabled));
    public static readonly StyledProperty<bool> PanModeProperty = AvaloniaProperty.Register<GeometryCanvas, bool>(nameof(PanMode));
    public static readonly StyledProperty<GeoFigure?> PreviewProperty = AvaloniaProperty.Register<GeometryCanvas, GeoFigure?>(nameof(Preview));
    public static readonly StyledProperty<IReadOnlyList<GeoBranchTarget>?> BranchTargetsProperty = AvaloniaProperty.Register<GeometryCanvas, IReadOnlyList<GeoBranchTarget>?>(nameof(BranchTargets));
    public static readonly StyledProperty<IReadOnlyList<GeoChip>?> ChipsProperty = AvaloniaProperty.Register<GeometryCanvas, IReadOnlyList<GeoChip>?>(nameof(Chips));
    public static readonly StyledProperty<GeoVec2?> SnapMarkerProperty = AvaloniaProperty.Register<GeometryCanvas, GeoVec2?>(nameof(SnapMarker));
    public static readonly StyledProperty<IBrush?> PaperBrushProperty = AvaloniaProperty.Register<GeometryCanvas, IBrush?>(nameof(PaperBrush));
    public static readonly StyledProperty<IBrush?> LineBrushProperty = AvaloniaProperty.Register<GeometryCanvas, IBrush?>(nameof(LineBrush));
    public static readonly StyledProperty<IBrush?> AxisBrushProperty = AvaloniaProperty.Register<GeometryCanvas, IBrush?>(nameof(AxisBrush));
    public static readonly StyledProperty<IBrush?> InkBrushProperty = AvaloniaProperty.Register<GeometryCanvas, IBrush?>(nameof(InkBrush));
    public static readonly StyledProperty<IBrush?> InkDimBrushProperty = AvaloniaProperty.Register<GeometryCanvas, IBrush?>(nameof(InkDimBrush));
    public static readonly StyledProperty<IBrush?> SurfaceBrushProperty = AvaloniaProperty.Register<GeometryCanvas, IBrush?>(nameof(SurfaceBrush));
    public static readonly StyledProperty<IBrush?> AccentBrushProperty = AvaloniaProperty.Register<GeometryCanvas, IBrush?>(nameof(AccentBrush));
    public static readonly StyledProperty<IBrush?> AccentSoftBrushProperty = AvaloniaProperty.Register<GeometryCanvas, IBrush?>(nameof(AccentSoftBrush));
    public static readonly StyledProperty<IBrush?> GeoBlueBrushProperty = AvaloniaProperty.Register<GeometryCanvas, IBrush?>(nameof(GeoBlueBrush));
    public static readonly StyledProperty<IBrush?> GeoGreenBrushProperty = AvaloniaProperty.Register<GeometryCanvas, IBrush?>(nameof(GeoGreenBrush));
    public static readonly StyledProperty<IBrush?> GeoFillBrushProperty = AvaloniaProperty.Register<GeometryCanvas, IBrush?>(nameof(GeoFillBrush));

    private static readonly Typeface Face = new(FontFamily.Default);
    /// <summary>
    /// Null means no object is drawn faint.
    /// </summary>
    private Func<GeoObject, bool>? _filter;

    static GeometryCanvas()
    {
        AffectsRender<GeometryCanvas>(SceneProperty, RenderVersionProperty, SelectedIdsProperty, HoverIdProperty, DragIdProperty,
            ShowGridProperty, ShowAxesProperty, PreviewProperty, BranchTargetsProperty, ChipsProperty, SnapMarkerProperty,
            PaperBrushProperty, InkBrushProperty, AccentBrushProperty);
        FocusableProperty.OverrideDefaultValue<GeometryCanvas>(true);
    }

    public GeoScene? Scene { get => GetValue(SceneProperty); set => SetValue(SceneProperty, value); }
    public int RenderVersion { get => GetValue(RenderVersionProperty); set => SetValue(RenderVersionProperty, value); }
    public IReadOnlyList<int>? SelectedIds { get => GetValue(SelectedIdsProperty); set => SetValue(SelectedIdsProperty, value); }
    public int? HoverId { get => GetValue(HoverIdProperty); set => SetValue(HoverIdProperty, value); }
    public int? DragId { get => GetValue(DragIdProperty); set => SetValue(DragIdProperty, value); }
    public bool ShowGrid { get => GetValue(ShowGridProperty); set => SetValue(ShowGridProperty, value); }
    public bool ShowAxes { get => GetValue(ShowAxesProperty); set => SetValue(ShowAxesProperty, value); }
    public bool ShowLegend { get => GetValue(ShowLegendProperty); set => SetValue(ShowLegendProperty, value); }
    public bool SnapEnabled { get => GetValue(SnapEnabledProperty); set => SetValue(SnapEnabledProperty, value); }
    public bool PanMode { get => GetValue(PanModeProperty); set => SetValue(PanModeProperty, value); }
    public GeoFigure? Preview { get => GetValue(PreviewProperty); set => SetValue(PreviewProperty, value); }
    public IReadOnlyList<GeoBranchTarget>? BranchTargets { get => GetValue(BranchTargetsProperty); set => SetValue(BranchTargetsProperty, value); }
    public IReadOnlyList<GeoChip>? Chips { get => GetValue(ChipsProperty); set => SetValue(ChipsProperty, value); }
    public GeoVec2? SnapMarker { get => GetValue(SnapMarkerProperty); set => SetValue(SnapMarkerProperty, value); }
    public IBrush? PaperBrush { get => GetValue(PaperBrushProperty); set => SetValue(PaperBrushProperty, value); }
    public IBrush? LineBrush { get => GetValue(LineBrushProperty); set => SetValue(LineBrushProperty, value); }
    public IBrush? AxisBrush { get => GetValue(AxisBrushProperty); set => SetValue(AxisBrushProperty, value); }
    public IBrush? InkBrush { get => GetValue(InkBrushProperty); set => SetValue(InkBrushProperty, value); }
    public IBrush? InkDimBrush { get => GetValue(InkDimBrushProperty); set => SetValue(InkDimBrushProperty, value); }
    public IBrush? SurfaceBrush { get => GetValue(SurfaceBrushProperty); set => SetValue(SurfaceBrushProperty, value); }
    public IBrush? AccentBrush { get => GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
    public IBrush? AccentSoftBrush { get => GetValue(AccentSoftBrushProperty); set => SetValue(AccentSoftBrushProperty, value); }
    public IBrush? GeoBlueBrush { get => GetValue(GeoBlueBrushProperty); set => SetValue(GeoBlueBrushProperty, value); }
    public IBrush? GeoGreenBrush { get => GetValue(GeoGreenBrushProperty); set => SetValue(GeoGreenBrushProperty, value); }
    public IBrush? GeoFillBrush { get => GetValue(GeoFillBrushProperty); set => SetValue(GeoFillBrushProperty, value); }

    /// <summary>Objects the filter rejects are drawn faint (the object list's hidden objects).</summary>
    public void SetDimFilter(GeoScene? scene, Func<GeoObject, bool>? filter)
    {
        _filter = filter;
        // The filter is a plain field, not a styled property, so storing it schedules no redraw by
        // itself; this call does.
        InvalidateVisual();
    }

    /// <summary>
    /// Without a host, pointer events go nowhere and the view uses 40 pixels per unit centred on
    /// the origin.
    /// </summary>
    private IGeoCanvasHost? Host => DataContext as IGeoCanvasHost;
    private double Ppu => Host?.PixelsPerUnit ?? 40;
    private GeoVec2 Centre => Host?.ViewCentre ?? GeoVec2.Origin;

    /// <summary>
    /// Example: with bounds of 400 × 300, 40 pixels per unit and the centre at the origin, world
    /// (1, 2) maps to (200 + 40, 150 − 80) = (240, 70).
    /// </summary>
    private Point ToScreen(GeoVec2 p) =>
        new(Bounds.Width / 2 + ((double)p.X - (double)Centre.X) * Ppu, Bounds.Height / 2 - ((double)p.Y - (double)Centre.Y) * Ppu);

    /// <summary>
    /// Undoes ToScreen, so the same setup turns (240, 70) back into ((240 − 200)/40, −(70 −
    /// 150)/40) = (1, 2). The decimal cast throws on NaN or infinity, which a pixels-per-unit of
    /// zero would produce.
    /// </summary>
    private GeoVec2 ToWorld(Point p) =>
        new((decimal)((p.X - Bounds.Width / 2) / Ppu + (double)Centre.X), (decimal)(-(p.Y - Bounds.Height / 2) / Ppu + (double)Centre.Y));

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Capture keeps move and release events coming to this canvas after the pointer leaves its
        // bounds, so a drag started here ends here. Marking the press as handled stops it from
        // reaching parent controls.
        e.Pointer.Capture(this);
        Host?.PointerPressed(ToWorld(e.GetPosition(this)));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        Host?.PointerMoved(ToWorld(e.GetPosition(this)));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        e.Pointer.Capture(null);
        Host?.PointerReleased(ToWorld(e.GetPosition(this)));
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(PaperBrush ?? Brushes.White, bounds);
        // Everything after this point is clipped to the control, so rays, lines and grid lines can
        // run far past the edges without painting outside it.
        using var clip = context.PushClip(bounds);
        var ink = InkBrush ?? Brushes.Black;
        var dim = InkDimBrush ?? Brushes.Gray;
        if (ShowGrid) DrawGrid(context, new Pen(LineBrush ?? new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), 1));
        if (ShowAxes) DrawAxes(context, new Pen(AxisBrush ?? dim, 1.2));

        var selected = SelectedIds ?? [];
        if (Scene is { } scene)
        {
            // Non-points get sort key 0 and points get key 1. OrderBy keeps scene order within
            // each group, and drawing points last puts them on top of the lines that pass through
            // them.
            foreach (var obj in scene.Objects.OrderBy(o => o.Kind == GeoFigureKind.Point ? 1 : 0))
            {
                // Objects with no figure, or that are not Defined, are skipped entirely rather
                // than drawn faint.
                if (obj.Figure is not { } figure || obj.Validity != GeoValidity.Defined) continue;
                var faint = _filter is not null && !_filter(obj);
                // The opacity is pushed for each object and popped when the loop iteration ends,
                // so faintness does not carry over to the next object.
                using var opacity = context.PushOpacity(faint ? 0.12 : 1);
                // Selection outranks hover and drag, giving 2.2, then 1.5, else 1. DrawFigure
                // turns this into a pen width of 1.6 × emphasis (3.52, 2.4 or 1.6 px) and a point
                // radius of 3.5 × √emphasis (about 5.19, 4.29 or 3.5 px).
                var emphasis = selected.Contains(obj.Id) ? 2.2 : obj.Id == HoverId || obj.Id == DragId ? 1.5 : 1;
                DrawFigure(context, figure, obj.Style.Label, Brush(obj.Kind), emphasis, null);
            }
        }
        // The tool's preview has no label or emphasis and is drawn in the dim ink, dashed 4 px on
        // and 3 px off.
        if (Preview is { } preview) DrawFigure(context, preview, null, dim, 1, new DashStyle([4, 3], 0));
        foreach (var target in BranchTargets ?? [])
        {
            context.DrawEllipse(null, new Pen(AccentBrush ?? Brushes.Coral, 2), ToScreen(target.WorldPoint), 8, 8);
            // Indexes count from zero, but the label shows them from one, placed up and to the
            // right of the 8 px ring.
            Label(context, (target.Index + 1).ToString(CultureInfo.InvariantCulture), ToScreen(target.WorldPoint) + new Point(9, -20), ink);
        }
        foreach (var chip in Chips ?? [])
        {
            var text = Text(chip.Text, 11, ink);
            var at = ToScreen(chip.WorldPoint) + new Point(8, 6);
            // The chip's box is the measured text plus 8 px of width and 4 px of height, with
            // corners of radius 4, and the text is inset by (4, 2) to centre it in that padding.
            context.FillRectangle(SurfaceBrush ?? Brushes.WhiteSmoke, new Rect(at, new Size(text.Width + 8, text.Height + 4)), 4);
            context.DrawText(text, at + new Point(4, 2));
        }
        if (SnapMarker is { } snap)
        {
            // A 12 px cross centred on the snapped world point.
            var s = ToScreen(snap);
            var pen = new Pen(AccentBrush ?? Brushes.Coral, 1);
            context.DrawLine(pen, s + new Point(-6, 0), s + new Point(6, 0));
            context.DrawLine(pen, s + new Point(0, -6), s + new Point(0, 6));
        }
    }

    /// <summary>
    /// Points take the accent, circles and arcs green, and every other kind blue, each with a fixed
    /// colour when the theme brush is unset.
    /// </summary>
    private IBrush Brush(GeoFigureKind kind) => kind switch
    {
        GeoFigureKind.Point => AccentBrush ?? Brushes.Coral,
        GeoFigureKind.Circle or GeoFigureKind.Arc => GeoGreenBrush ?? new SolidColorBrush(Color.Parse("#2F8A5A")),
        _ => GeoBlueBrush ?? new SolidColorBrush(Color.Parse("#2F6FB0")),
    };

    private void DrawFigure(DrawingContext context, GeoFigure figure, string? label, IBrush brush, double emphasis, DashStyle? dash)
    {
        var pen = new Pen(brush, 1.6 * emphasis, dash);
        switch (figure.Kind)
        {
            case GeoFigureKind.Point:
                var p = ToScreen(figure.A);
                // The rim is drawn in the paper colour, so a point stays visible where a line of
                // its own colour crosses it.
                context.DrawEllipse(brush, new Pen(PaperBrush ?? Brushes.White, 1.2), p, 3.5 * Math.Sqrt(emphasis), 3.5 * Math.Sqrt(emphasis));
                if (!string.IsNullOrEmpty(label)) Label(context, label, p + new Point(6, -18), InkBrush ?? Brushes.Black);
                break;
            case GeoFigureKind.Segment or GeoFigureKind.Vector:
                context.DrawLine(pen, ToScreen(figure.A), ToScreen(figure.B));
                break;
            case GeoFigureKind.Ray or GeoFigureKind.Line:
                // A world length greater than the view's diagonal, since width + height exceeds
                // the diagonal, plus 10. At 400 × 300 and 40 pixels per unit it is 700/40 + 10 =
                // 27.5. Measured from A, this carries both ends past the clip whenever A is in
                // view.
                var far = (decimal)((Bounds.Width + Bounds.Height) / Ppu + 10);
                // A zero direction cannot be normalised, so such a ray or line is not drawn.
                if (!figure.Direction.TryNormalize(out var d)) break;
                // A ray starts at A; a line also reaches the same distance back in the other
                // direction.
                var start = figure.Kind == GeoFigureKind.Ray ? figure.A : figure.A - far * d;
                context.DrawLine(pen, ToScreen(start), ToScreen(figure.A + far * d));
                break;
            case GeoFigureKind.Circle:
                var r = (double)figure.Radius * Ppu;
                context.DrawEllipse(null, pen, ToScreen(figure.A), r, r);
                break;
            case GeoFigureKind.Polygon or GeoFigureKind.Locus:
                if (figure.Vertices.Count < 2) break;
                var geometry = new StreamGeometry();
                using (var g = geometry.Open())
                {
                    // Polygons are closed back to the first vertex and filled; a locus stays an
                    // open, unfilled polyline.
                    g.BeginFigure(ToScreen(figure.Vertices[0]), figure.Kind == GeoFigureKind.Polygon);
                    foreach (var v in figure.Vertices.Skip(1)) g.LineTo(ToScreen(v));
                    g.EndFigure(figure.Kind == GeoFigureKind.Polygon);
                }
                context.DrawGeometry(figure.Kind == GeoFigureKind.Polygon ? GeoFillBrush ?? new SolidColorBrush(Color.FromArgb(30, 47, 111, 176)) : null, pen, geometry);
                break;
        }
    }

    private void DrawGrid(DrawingContext context, Pen pen)
    {
        var step = GridStep();
        // The bottom-left corner gives the world minimum and the top-right corner the maximum,
        // because screen y grows downward.
        var min = ToWorld(new Point(0, Bounds.Height));
        var max = ToWorld(new Point(Bounds.Width, 0));
        // Lines start at the largest multiple of step that is not above the minimum, so they fall
        // on whole multiples. For example, with step 0.5 and min.X of −5.3, floor(−10.6) × 0.5 =
        // −5.5.
        for (var x = Math.Floor((double)min.X / step) * step; x <= (double)max.X; x += step)
            context.DrawLine(pen, ToScreen(new GeoVec2((decimal)x, min.Y)), ToScreen(new GeoVec2((decimal)x, max.Y)));
        for (var y = Math.Floor((double)min.Y / step) * step; y <= (double)max.Y; y += step)
            context.DrawLine(pen, ToScreen(new GeoVec2(min.X, (decimal)y)), ToScreen(new GeoVec2(max.X, (decimal)y)));
    }

    private void DrawAxes(DrawingContext context, Pen pen)
    {
        // The axes are drawn across the whole control at the origin's screen row and column; when
        // the origin is out of view, the clip hides them.
        var origin = ToScreen(GeoVec2.Origin);
        context.DrawLine(pen, new Point(0, origin.Y), new Point(Bounds.Width, origin.Y));
        context.DrawLine(pen, new Point(origin.X, 0), new Point(origin.X, Bounds.Height));
        // Labels go on every other grid line, so they sit at least 48 px apart.
        var step = GridStep() * 2;
        var min = ToWorld(new Point(0, Bounds.Height));
        var max = ToWorld(new Point(Bounds.Width, 0));
        var dim = InkDimBrush ?? Brushes.Gray;
        // Zero is left unlabelled on both axes. The 1e-9 tolerance catches a value that misses
        // zero only through floating-point rounding from the repeated additions.
        for (var x = Math.Floor((double)min.X / step) * step; x <= (double)max.X; x += step)
            if (Math.Abs(x) > 1e-9) Label(context, Num(x), ToScreen(new GeoVec2((decimal)x, 0)) + new Point(2, 2), dim, 10);
        for (var y = Math.Floor((double)min.Y / step) * step; y <= (double)max.Y; y += step)
            if (Math.Abs(y) > 1e-9) Label(context, Num(y), ToScreen(new GeoVec2(0, (decimal)y)) + new Point(4, -7), dim, 10);
    }

    /// <summary>A grid line every 1, 2 or 5 × 10ⁿ units, at least 24 pixels apart.</summary>
    private double GridStep()
    {
        // Raw is the world length of 24 pixels, and mag is the power of ten at or below it. The
        // first of 1, 2, 5 and 10 times mag that is not below raw is taken. At 40 pixels per unit,
        // raw 0.6 and mag 0.1 give a step of 1 (40 px); at 100, raw 0.24 gives 0.5 (50 px).
        var raw = 24 / Ppu;
        var mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        return raw <= mag ? mag : raw <= 2 * mag ? 2 * mag : raw <= 5 * mag ? 5 * mag : 10 * mag;
    }

    /// <summary>
    /// Rounds to six places to drop floating-point residue, so 0.30000000000000004 prints as 0.3.
    /// It then trims trailing zeros and swaps the hyphen for the minus sign, as in −2.5.
    /// </summary>
    private static string Num(double v) => Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture).Replace('-', '−');

    private static FormattedText Text(string text, double size, IBrush brush) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, size, brush);

    /// <summary>
    /// Labels default to 13 px; axis numbers pass 10.
    /// </summary>
    private static void Label(DrawingContext context, string text, Point at, IBrush brush, double size = 13) =>
        context.DrawText(Text(text, size, brush), at);
}
