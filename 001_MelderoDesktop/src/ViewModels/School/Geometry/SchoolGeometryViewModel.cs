/*
 * Drives an interactive geometry canvas over a GeoSession. The canvas host reports pointer
 * presses, moves and releases in world coordinates. A press either applies an armed saved
 * reflection, or (with the Move tool) toggles selection and drags free points, or collects one
 * pick per step of the current tool until Complete asks the scene for the construction. Each
 * change ends in Refresh, which rereads the session's scene, drops selected, hidden and pinned ids
 * that no longer exist, rebuilds object rows, inspector, chips and training steps, and bumps
 * RenderVersion. _picks, _selection, _hidden, _pinned and _armed are the shared state.
 * Scene-changing actions take a session checkpoint first, and a drag is opened in the session only
 * once the pointer actually moves.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Controls.Geometry;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Tape;
using Meldero.Engine.Leibniz.Geometry;

namespace Meldero.Desktop.ViewModels.School.Geometry;

/// <summary>
/// The School Geometry surface over Leibniz's <see cref="GeoSession"/>: pick a tool, click through its
/// prompts (or type where it asks), and the construction is added to the session's scene, which keeps
/// every dependent object following a dragged point. The object list selects, hides and deletes; the
/// inspector measures the selection and pins measurements to the canvas; a selected line can be saved as
/// a reflection and applied to picked points; training mode checks relations of the selection with
/// <see cref="GeoRelations"/> and explains the verdict; undo and redo are the session's; the working goes
/// to the tape.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed partial class SchoolGeometryViewModel : ObservableObject, IGeoCanvasHost
{
    /// <summary>
    /// The 100 % zoom level; ZoomPercentText divides the current scale by this.
    /// </summary>
    private const double DefaultPixelsPerUnit = 40;
    /// <summary>
    /// May be null; PushWorking still records the line in PushedWorking but then writes to no tape.
    /// </summary>
    private readonly DesktopTapeSession? _tape;
    /// <summary>
    /// Owns the scene and its history; the Scene property is reassigned from it on each Refresh.
    /// </summary>
    private readonly GeoSession _session = new();
    /// <summary>
    /// Ids picked so far for the current tool, one per step in step order; cleared on completion,
    /// tool change, undo and redo.
    /// </summary>
    private readonly List<int> _picks = new();
    /// <summary>
    /// Selected ids in click order: the inspector shows the last one, and relation checks take them
    /// in this order.
    /// </summary>
    private readonly List<int> _selection = new();
    /// <summary>
    /// Ids hidden from drawing and from hit testing, kept here rather than in the scene.
    /// </summary>
    private readonly HashSet<int> _hidden = new();
    /// <summary>
    /// Keyed by object and field, so one object can have several fields pinned at once.
    /// </summary>
    private readonly HashSet<(int Id, GeoMeasureField Field)> _pinned = new();
    private GeoToolVm _tool;
    /// <summary>
    /// The free point grabbed by a Move press; stays set until the pointer is released.
    /// </summary>
    private int? _dragging;
    /// <summary>
    /// False until the first move after a press, so a click without motion opens no drag in the
    /// session.
    /// </summary>
    private bool _dragMoved;
    /// <summary>
    /// While set, presses go to the reflection instead of the current tool.
    /// </summary>
    private GeoSavedTransformVm? _armed;
    /// <summary>
    /// Kept within 5 to 800 by Zoom.
    /// </summary>
    private double _pixelsPerUnit = DefaultPixelsPerUnit;

    [ObservableProperty] private GeoScene _scene;
    /// <summary>
    /// Bumped to make the canvas redraw when something it reads has no change notice of its own,
    /// such as zoom or the hidden set.
    /// </summary>
    [ObservableProperty] private int _renderVersion;
    [ObservableProperty] private IReadOnlyList<int> _selectedIds = [];
    [ObservableProperty] private int? _hoverId;
    [ObservableProperty] private int? _dragId;
    [ObservableProperty] private bool _showGrid = true;
    [ObservableProperty] private bool _showAxes = true;
    [ObservableProperty] private bool _showLegend;
    [ObservableProperty] private bool _snapEnabled = true;
    [ObservableProperty] private bool _panMode;
    [ObservableProperty] private GeoFigure? _preview;
    [ObservableProperty] private IReadOnlyList<GeoBranchTarget> _branchTargets = [];
    [ObservableProperty] private IReadOnlyList<GeoChip> _chips = [];
    [ObservableProperty] private GeoVec2? _snapMarker;
    [ObservableProperty] private string _promptTitle = string.Empty;
    [ObservableProperty] private string _promptStep = string.Empty;
    [ObservableProperty] private bool _promptVisible;
    [ObservableProperty] private string _toolError = string.Empty;
    [ObservableProperty] private string _statusHint = string.Empty;
    /// <summary>What the entry card asks for; None (never null) while nothing is asked.</summary>
    [ObservableProperty] private GeoEntryKind? _pendingEntry = GeoEntryKind.None;
    [ObservableProperty] private string _entryText = string.Empty;
    [ObservableProperty] private string _readoutLabel = string.Empty;
    [ObservableProperty] private string _readoutCoordinates = string.Empty;
    [ObservableProperty] private bool _showReadout;
    [ObservableProperty] private string _inspectorTitle = string.Empty;
    [ObservableProperty] private string _inspectorTypeLine = string.Empty;
    [ObservableProperty] private IReadOnlyList<GeoMeasurementRowVm> _inspector = [];
    [ObservableProperty] private string _tapeLine = string.Empty;
    [ObservableProperty] private bool _trainingMode;
    [ObservableProperty] private IReadOnlyList<GeoStepVm> _trainingSteps = [];
    [ObservableProperty] private bool? _relationIsTrue;
    [ObservableProperty] private string _relationText = string.Empty;
    [ObservableProperty] private string _relationDisclaimer = string.Empty;
    [ObservableProperty] private string _relationExplanationTitle = string.Empty;
    [ObservableProperty] private string _relationExplanation = string.Empty;
    /// <summary>
    /// A new delegate is assigned on each visibility change, so the change notice fires each time.
    /// </summary>
    [ObservableProperty] private Func<GeoObject, bool>? _structuralDisplayPassesFilter;

    /// <summary>
    /// Groups must exist before the first tool is taken from them, and SelectToolVm then resets
    /// picks and prompt for that tool before Refresh fills the rows from the session's scene.
    /// </summary>
    public SchoolGeometryViewModel(DesktopTapeSession? tape = null)
    {
        _tape = tape;
        _scene = _session.Scene;
        Groups = BuildGroups();
        _tool = Groups[0].Tools[0];
        SelectToolVm(_tool);
        Refresh();
    }

    public IReadOnlyList<GeoToolGroupVm> Groups { get; }

    public ObservableCollection<GeoObjectRowVm> Objects { get; } = new();

    public ObservableCollection<GeoSavedTransformVm> SavedTransforms { get; } = new();

    public ObservableCollection<string> PushedWorking { get; } = new();

    public double PixelsPerUnit => _pixelsPerUnit;

    public GeoVec2 ViewCentre { get; private set; } = GeoVec2.Origin;

    /// <summary>
    /// At 60 pixels per unit this is 60 / 40 * 100 = 150, shown as "150 %".
    /// </summary>
    public string ZoomPercentText => $"{_pixelsPerUnit / DefaultPixelsPerUnit * 100:0} %";
    public bool CanUndo => _session.CanUndo;
    public bool CanRedo => _session.CanRedo;
    public bool HasSelection => _selection.Count > 0;
    public bool InspectorEmpty => _selection.Count == 0;
    public bool HasSavedTransforms => SavedTransforms.Count > 0;
    public bool ShowPushedWorking => PushedWorking.Count > 0;
    /// <summary>
    /// Only a single selected object whose figure is linear qualifies, since the saved transform is
    /// a reflection in that line.
    /// </summary>
    public bool CanSaveSelectedTransform => _selection.Count == 1 && Find(_selection[0])?.Figure is { IsLinear: true };

    // ── tools ───────────────────────────────────────────────────────────────

    [RelayCommand]
    private void SelectGroup(GeoToolGroupVm? group)
    {
        // Clicking the open group closes it; clicking another opens that one alone, because a
        // group stays active only if it was clicked and was not already active.
        foreach (var g in Groups) g.IsActive = ReferenceEquals(g, group) && !g.IsActive;
    }

    [RelayCommand]
    private void SelectToolVm(GeoToolVm? tool)
    {
        if (tool is null) return;
        _tool = tool;
        // Exactly one tool is active afterwards; every group closes, and picks reset so a
        // half-made construction does not carry over to the new tool.
        foreach (var t in Groups.SelectMany(g => g.Tools)) t.IsActive = ReferenceEquals(t, tool);
        foreach (var g in Groups) g.IsActive = false;
        ResetPicks();
    }

    /// <summary>An error shows in the prompt's place.</summary>
    partial void OnToolErrorChanged(string value) => PromptVisible = value.Length == 0 && _tool.Definition.Steps.Count > 0;

    private void ResetPicks()
    {
        _picks.Clear();
        Preview = null;
        ToolError = string.Empty;
        EntryText = string.Empty;
        // Only a tool whose entry is Coordinates offers typing from the start; a radius is asked
        // for only after every pick is made.
        PendingEntry = _tool.Definition.Entry == GeoEntryKind.Coordinates ? GeoEntryKind.Coordinates : GeoEntryKind.None;
        UpdatePrompt();
    }

    private void UpdatePrompt()
    {
        var def = _tool.Definition;
        PromptTitle = _tool.Label;
        PromptVisible = def.Steps.Count > 0 && ToolError.Length == 0;
        // A pending radius replaces the step prompt; once all steps are picked and nothing is
        // pending, the step text is empty.
        PromptStep = PendingEntry == GeoEntryKind.Radius ? StringTranslate.Tr("Type the radius")
            : _picks.Count < def.Steps.Count ? StringTranslate.Tr(def.Steps[_picks.Count].Prompt) : string.Empty;
        // An armed reflection's hint takes priority over the Move tool's hint; other tools show
        // none.
        StatusHint = _armed is not null ? StringTranslate.Tr("Click a point to apply {0}", _armed.Label)
            : def.Kind == GeoToolKind.Move ? StringTranslate.Tr("Drag a point to move it; click objects to select them") : string.Empty;
    }

    // ── the canvas ─────────────────────────────────────────────────────────

    public void PointerPressed(GeoVec2 world)
    {
        // Clearing the error here also lets the prompt reappear through OnToolErrorChanged.
        ToolError = string.Empty;
        if (_armed is not null)
        {
            // Only a point hit applies the reflection; a miss leaves it armed and changes nothing
            // else.
            if (HitTest(world, k => k == GeoFigureKind.Point) is { } pointId) ApplyTransform(pointId);
            return;
        }
        var def = _tool.Definition;
        if (def.Kind == GeoToolKind.Move)
        {
            // The Move tool hits any visible object, toggles it in the selection, and starts a
            // drag only for a free point; dependent objects are just selected.
            var hit = HitTest(world, _ => true);
            if (hit is { } id)
            {
                if (!_selection.Remove(id)) _selection.Add(id);
                if (Find(id)!.IsFree) { _dragging = id; _dragMoved = false; DragId = id; }
            }
            else _selection.Clear();
            Refresh();
            return;
        }
        if (_picks.Count == def.Steps.Count) return; // every pick is made: the typed radius is awaited
        var step = def.Steps[_picks.Count];
        // A point step that misses every point creates a free point at the snapped place; the
        // other steps need an existing visible object, and the default (path) case accepts lines
        // and circles alike.
        int? pick = step.Pick switch
        {
            GeoPickKind.Point => HitTest(world, k => k == GeoFigureKind.Point) ?? AddPoint(Snap(world)),
            GeoPickKind.Linear => HitTest(world, IsLinearKind),
            GeoPickKind.Circle => HitTest(world, k => k == GeoFigureKind.Circle),
            _ => HitTest(world, k => IsLinearKind(k) || k == GeoFigureKind.Circle),
        };
        // A missed pick shows the step's own prompt as the error and leaves earlier picks in
        // place.
        if (pick is not { } picked)
        {
            ToolError = StringTranslate.Tr(step.Prompt);
            return;
        }
        _picks.Add(picked);
        // The final pick either waits for a typed radius or builds at once.
        if (_picks.Count == def.Steps.Count)
        {
            if (def.Entry == GeoEntryKind.Radius) PendingEntry = GeoEntryKind.Radius;
            else Complete(null);
        }
        UpdatePrompt();
        Refresh();
    }

    public void PointerMoved(GeoVec2 world)
    {
        // The readout shows the snapped position, the same place a click would use.
        var snapped = Snap(world);
        ShowReadout = true;
        ReadoutLabel = StringTranslate.Tr("Pointer");
        ReadoutCoordinates = GeoPresentation.FormatCoordinates(snapped, 2);
        if (_dragging is { } id)
        {
            // The session drag starts on the first movement, so a press and release without motion
            // leaves nothing to end.
            if (!_dragMoved) _session.BeginDrag();
            _dragMoved = true;
            _session.DragTo(id, snapped);
            Refresh();
            return;
        }
        HoverId = HitTest(world, _ => true);
        // The snap marker shows only for tools whose first step picks a point.
        SnapMarker = SnapEnabled && _tool.Definition.Steps.FirstOrDefault()?.Pick == GeoPickKind.Point ? snapped : null;
        // With one point picked, Segment, Line and Circle preview from it to the snapped pointer;
        // for a circle the radius is the distance to the pointer, so centre (0, 0) and pointer (3,
        // 4) give radius 5.
        Preview = _picks.Count == 1 && Find(_picks[0])?.Figure is { Kind: GeoFigureKind.Point } first
            ? _tool.Kind switch
            {
                GeoToolKind.Segment => GeoFigure.Segment(first.A, snapped),
                GeoToolKind.Line => GeoFigure.Line(first.A, snapped),
                GeoToolKind.Circle => GeoFigure.Circle(first.A, first.A.DistanceTo(snapped)),
                _ => null,
            }
            : null;
    }

    public void PointerReleased(GeoVec2 world)
    {
        // Only a Move-tool press sets _dragging, and EndDrag runs only when BeginDrag did.
        if (_dragging is null) return;
        if (_dragMoved) _session.EndDrag();
        _dragging = null;
        DragId = null;
        Refresh();
    }

    private GeoVec2 Snap(GeoVec2 world)
    {
        if (!SnapEnabled) return world;
        // The grid step halves at 80 pixels per unit and above. At 40, (2.4, −0.6) becomes (2,
        // −1); at 100 it becomes (2.5, −0.5). Decimal Math.Round sends exact halves to the even
        // neighbour.
        var step = _pixelsPerUnit >= 80 ? 0.5m : 1m;
        return new GeoVec2(Math.Round(world.X / step) * step, Math.Round(world.Y / step) * step);
    }

    /// <summary>The nearest object within 8 pixels whose kind passes, points first.</summary>
    private int? HitTest(GeoVec2 world, Func<GeoFigureKind, bool> kinds)
    {
        // Eight pixels in world units: 0.2 at the default 40 pixels per unit.
        var reach = (decimal)(8 / _pixelsPerUnit);
        var best = (Id: (int?)null, Distance: decimal.MaxValue);
        foreach (var obj in Scene.Objects)
        {
            // Undefined objects, figureless objects, kinds the caller rejects and hidden objects
            // are never hit.
            if (obj.Figure is not { } f || obj.Validity != GeoValidity.Defined || !kinds(f.Kind) || _hidden.Contains(obj.Id)) continue;
            var d = Distance(f, world);
            // Points lose half the reach, so they win over lines at the same spot and can be hit
            // from up to 1.5 reaches away, 0.3 at 40 pixels per unit.
            if (f.Kind == GeoFigureKind.Point) d -= reach / 2;
            // The comparison is strict, so on a tie the object earlier in the scene wins.
            if (d <= reach && d < best.Distance) best = (obj.Id, d);
        }
        return best.Id;
    }

    private decimal Distance(GeoFigure f, GeoVec2 p)
    {
        // Circles are measured to their rim. Linear figures are measured to the foot of the
        // perpendicular, taking t as 0 at A and 1 at B. Beyond A, everything but a line measures
        // to A instead. Beyond B, segments and vectors measure to B. A figure whose foot cannot be
        // found counts as out of reach.
        switch (f.Kind)
        {
            case GeoFigureKind.Point: return f.A.DistanceTo(p);
            case GeoFigureKind.Circle: return Math.Abs(f.A.DistanceTo(p) - f.Radius);
            case GeoFigureKind.Segment or GeoFigureKind.Ray or GeoFigureKind.Line or GeoFigureKind.Vector:
                if (!GeoOps.TryFootOfPerpendicular(p, f.A, f.B, Scene.Tolerance, out var foot)) return decimal.MaxValue;
                var t = f.ParameterOf(foot);
                if (f.Kind != GeoFigureKind.Line && t < 0) return p.DistanceTo(f.A);
                // A segment from (0, 0) to (2, 0) and a pointer at (3, 1): the foot (3, 0) lies at
                // t = 1.5, so the distance is to B, √2 ≈ 1.414.
                if (f.Kind is GeoFigureKind.Segment or GeoFigureKind.Vector && t > 1) return p.DistanceTo(f.B);
                return p.DistanceTo(foot);
            default: return decimal.MaxValue;
        }
    }

    private static bool IsLinearKind(GeoFigureKind k) => k is GeoFigureKind.Segment or GeoFigureKind.Ray or GeoFigureKind.Line or GeoFigureKind.Vector;

    // ── constructions ──────────────────────────────────────────────────────

    private int? AddPoint(GeoVec2 at)
    {
        // The checkpoint precedes the new point, so it can be undone on its own even when it was
        // made as a step of another tool.
        _session.Checkpoint();
        var added = Scene.AddFreePoint(at, new GeoStyle { Label = NextPointLabel() });
        // Null tells PointerPressed the pick failed, and the error set here is what the user sees.
        if (!added.IsSuccess) { ToolError = Explain(added.Error); return null; }
        return added.Value.Id;
    }

    /// <summary>The tool's construction from its picks (and the typed value, for a radius).</summary>
    private void Complete(decimal? value)
    {
        // An alias of _picks, not a copy; it is read before the clear at the end.
        var p = _picks;
        // The Point tool's single pick already created the point in PointerPressed, so there is
        // nothing to build, only the pick to clear.
        if (_tool.Kind == GeoToolKind.Point)
        {
            _picks.Clear();
            return;
        }
        _session.Checkpoint();
        // A fresh letter for constructions that make a point here; Intersect chooses its own
        // labels.
        var point = new GeoStyle { Label = NextPointLabel() };
        var result = _tool.Kind switch
        {
            GeoToolKind.Segment => Scene.AddSegment(p[0], p[1]),
            GeoToolKind.Line => Scene.AddLine(p[0], p[1]),
            GeoToolKind.Circle => Scene.AddCircleCenterPoint(p[0], p[1]),
            GeoToolKind.CircleRadius => Scene.AddCircleCenterRadius(p[0], value ?? 0),
            GeoToolKind.Midpoint => Scene.AddMidpoint(p[0], p[1], point),
            GeoToolKind.Perpendicular => Scene.AddPerpendicularLine(p[0], p[1]),
            GeoToolKind.Parallel => Scene.AddParallelLine(p[0], p[1]),
            GeoToolKind.Reflect => Scene.AddReflectAcrossLine(p[0], p[1], new GeoStyle { Label = Label(p[0]) + "′" }),
            _ => Intersect(p[0], p[1]),
        };
        // Picks and any pending entry are cleared even after a failure, so the next click starts
        // the tool over.
        if (!result.IsSuccess) ToolError = Explain(result.Error);
        _picks.Clear();
        PendingEntry = GeoEntryKind.None;
        EntryText = string.Empty;
    }

    /// <summary>The meets of two lines, a line and a circle or two circles: every point they share.</summary>
    private Engine.Leibniz.EngineResult<GeoObject> Intersect(int a, int b)
    {
        // Both ids came from hit tests, which return only objects that have a figure.
        var (fa, fb) = (Find(a)!.Figure!, Find(b)!.Figure!);
        if (fa.IsLinear && fb.IsLinear)
            return Scene.AddLineLineIntersection(a, b, new GeoStyle { Label = NextPointLabel() });
        if (fa.IsLinear != fb.IsLinear)
        {
            // The ids are put in line-then-circle order, whichever was picked first.
            var (line, circle) = fa.IsLinear ? (a, b) : (b, a);
            var (fl, fc) = fa.IsLinear ? (fa, fb) : (fb, fa);
            // The meets are counted first. With none, the result is the no-intersection error.
            // With one, only index 0 is added. With two, index 0 and then index 1 are added, each
            // with its own fresh letter.
            var meets = GeoOps.IntersectLineCircle(fl.A, fl.B, fc.A, fc.Radius, Scene.Tolerance);
            if (meets.Count == 0) return Engine.Leibniz.EngineResult<GeoObject>.Fail(GeoErrorsNoMeet());
            var first = Scene.AddLineCircleIntersection(line, circle, 0, style: new GeoStyle { Label = NextPointLabel() });
            // With two meets the second result is returned, so its error is the one reported; if
            // the first failed, the second is not tried.
            return meets.Count < 2 || !first.IsSuccess ? first : Scene.AddLineCircleIntersection(line, circle, 1, style: new GeoStyle { Label = NextPointLabel() });
        }
        var both = GeoOps.IntersectCircles(fa.A, fa.Radius, fb.A, fb.Radius, Scene.Tolerance);
        if (both.Count == 0) return Engine.Leibniz.EngineResult<GeoObject>.Fail(GeoErrorsNoMeet());
        var one = Scene.AddCircleCircleIntersection(a, b, 0, style: new GeoStyle { Label = NextPointLabel() });
        // Circles follow the same rule: index 0 always, index 1 only when two meets exist and the
        // first succeeded.
        return both.Count < 2 || !one.IsSuccess ? one : Scene.AddCircleCircleIntersection(a, b, 1, style: new GeoStyle { Label = NextPointLabel() });
    }

    /// <summary>
    /// Explain matches this code to show a readable message.
    /// </summary>
    private static Engine.Leibniz.EngineError GeoErrorsNoMeet() =>
        new("geometry.no-intersection", Engine.Leibniz.ErrorSeverity.Error, "geometry");

    /// <summary>
    /// Null gives empty text. Other errors show their "input" slot when they carry one, falling
    /// back to the code if that slot prints as null. Without that slot they show the code inside a
    /// generic message.
    /// </summary>
    private static string Explain(Engine.Leibniz.EngineError? error) => error?.Code switch
    {
        "geometry.no-intersection" => StringTranslate.Tr("These two do not meet."),
        null => string.Empty,
        _ => error.Slots.TryGetValue("input", out var m) ? m.ToString() ?? error.Code : StringTranslate.Tr("Not possible here ({0})", error.Code),
    };

    /// <summary>Enter or the confirm button: the typed point (x, y) or radius.</summary>
    [RelayCommand]
    private void CommitPendingEntry()
    {
        var text = EntryText.Trim();
        if (PendingEntry == GeoEntryKind.Coordinates)
        {
            // The minus sign is turned into a hyphen, and commas, semicolons and spaces all
            // separate, so "4, −1" splits into "4" and "-1"; empty pieces are dropped.
            var parts = text.Replace('−', '-').Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries);
            // Exactly two numbers are needed; "4" alone or "1, 2, 3" is rejected with the typed
            // text quoted.
            if (parts.Length != 2 || !Number(parts[0], out var x) || !Number(parts[1], out var y))
            {
                ToolError = StringTranslate.Tr("“{0}” is not a point: type x, y such as 4, 0", text);
                return;
            }
            ToolError = string.Empty;
            // The point is added directly without touching picks, so the Point tool stays ready
            // for the next one; a failure sets ToolError inside AddPoint.
            AddPoint(new GeoVec2(x, y));
            EntryText = string.Empty;
        }
        else if (PendingEntry == GeoEntryKind.Radius)
        {
            if (!Number(text.Replace('−', '-'), out var r))
            {
                ToolError = StringTranslate.Tr("“{0}” is not a number: type the radius, such as 2.5", text);
                return;
            }
            // Zero and negative radii are refused before anything reaches the scene.
            if (r <= 0)
            {
                ToolError = StringTranslate.Tr("The radius must be above 0");
                return;
            }
            ToolError = string.Empty;
            Complete(r);
        }
        else return;
        UpdatePrompt();
        Refresh();
    }

    /// <summary>
    /// Invariant culture, so the decimal separator is a dot whatever the user's locale.
    /// </summary>
    private static bool Number(string text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    // ── history, view, selection ───────────────────────────────────────────

    [RelayCommand]
    private void Undo()
    {
        // Picks are dropped because their ids may be gone after moving through history; Refresh
        // prunes selection and hidden ids.
        if (_session.Undo()) { _picks.Clear(); Refresh(); }
    }

    [RelayCommand]
    private void Redo()
    {
        if (_session.Redo()) { _picks.Clear(); Refresh(); }
    }

    [RelayCommand] private void ToggleGrid() => ShowGrid = !ShowGrid;
    [RelayCommand] private void ToggleAxes() => ShowAxes = !ShowAxes;
    [RelayCommand] private void ToggleSnap() => SnapEnabled = !SnapEnabled;
    /// <summary>
    /// Each step scales by 1.25: two zoom-ins from 40 reach 62.5 pixels per unit, shown as "156 %".
    /// </summary>
    [RelayCommand] private void ZoomIn() => Zoom(_pixelsPerUnit * 1.25);
    [RelayCommand] private void ZoomOut() => Zoom(_pixelsPerUnit / 1.25);

    [RelayCommand]
    private void ResetView()
    {
        // ViewCentre raises no notice of its own; the RenderVersion bump inside Zoom is what
        // prompts the redraw.
        ViewCentre = GeoVec2.Origin;
        Zoom(DefaultPixelsPerUnit);
    }

    private void Zoom(double pixelsPerUnit)
    {
        // Repeated zooming stops at the bounds instead of growing or shrinking without end.
        _pixelsPerUnit = Math.Clamp(pixelsPerUnit, 5, 800);
        OnPropertyChanged(nameof(ZoomPercentText));
        RenderVersion++;
    }

    [RelayCommand]
    private void SelectObjectRow(GeoObjectRowVm? row)
    {
        if (row is null) return;
        // Toggles membership, as a Move-tool click does.
        if (!_selection.Remove(row.Id)) _selection.Add(row.Id);
        Refresh();
    }

    [RelayCommand]
    private void ToggleVisibility(GeoObjectRowVm? row)
    {
        if (row is null) return;
        if (!_hidden.Remove(row.Id)) _hidden.Add(row.Id);
        row.IsVisible = !_hidden.Contains(row.Id);
        // The filter captures a snapshot, so later toggles do not change a filter already handed
        // out.
        var hidden = _hidden.ToHashSet();
        StructuralDisplayPassesFilter = o => !hidden.Contains(o.Id);
        // Only the row's flag and the redraw counter change here; rows are not rebuilt.
        RenderVersion++;
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        if (_selection.Count == 0) return;
        // One checkpoint covers the whole deletion, so a single undo restores every deleted
        // object.
        _session.Checkpoint();
        // The list is copied before removing, and each id is looked up again so ids already gone
        // from the scene are skipped.
        foreach (var id in _selection.ToList())
            if (Find(id) is not null) Scene.Remove(id);
        _selection.Clear();
        Refresh();
    }

    [RelayCommand]
    private void PinMeasurement(GeoMeasurementRowVm? row)
    {
        if (row is null) return;
        // BuildInspector gives each row the inspected object's id first, so this keys the pin by
        // that object and field.
        var key = (row.ObjectIds[0], row.Field);
        if (!_pinned.Remove(key)) _pinned.Add(key);
        row.IsPinned = _pinned.Contains(key);
        Refresh();
    }

    // ── saved transforms ───────────────────────────────────────────────────

    [RelayCommand]
    private void SaveSelectedTransform()
    {
        if (!CanSaveSelectedTransform) return;
        var lineId = _selection[0];
        _session.Checkpoint();
        // The reflection is stored as a scene object; its id is what ApplyTransform refers to
        // later.
        var created = Scene.AddCreateReflectionTransform(lineId);
        if (!created.IsSuccess) { ToolError = Explain(created.Error); return; }
        SavedTransforms.Add(new GeoSavedTransformVm(created.Value.Id, StringTranslate.Tr("Reflection in {0}", Name(lineId)),
            StringTranslate.Tr("Mirrors a picked point in {0}", Name(lineId))));
        OnPropertyChanged(nameof(HasSavedTransforms));
        Refresh();
    }

    [RelayCommand]
    private void ArmSavedTransform(GeoSavedTransformVm? saved)
    {
        // Arming the armed transform again, or passing null, disarms; arming another replaces it.
        _armed = saved is null || ReferenceEquals(saved, _armed) ? null : saved;
        foreach (var s in SavedTransforms) s.IsArmed = ReferenceEquals(s, _armed);
        UpdatePrompt();
    }

    private void ApplyTransform(int pointId)
    {
        _session.Checkpoint();
        // The image takes the source point's label with a prime, as the Reflect tool does.
        var applied = Scene.AddApplyTransform(pointId, _armed!.TransformId, new GeoStyle { Label = Label(pointId) + "′" });
        if (!applied.IsSuccess) ToolError = Explain(applied.Error);
        // Disarms after one use, whether or not the scene accepted it.
        ArmSavedTransform(null);
        Refresh();
    }

    // ── training ───────────────────────────────────────────────────────────

    [RelayCommand]
    private void TrainingPrevious() => MoveTrainingStep(-1);

    [RelayCommand]
    private void TrainingNext() => MoveTrainingStep(1);

    private void MoveTrainingStep(int by)
    {
        if (TrainingSteps.Count == 0) return;
        // With no current step, Next starts from −1 and lands on 0, and Previous starts from Count
        // and lands on the last step.
        var current = TrainingSteps.FirstOrDefault(s => s.IsCurrent)?.Index ?? (by > 0 ? -1 : TrainingSteps.Count);
        // The ends clamp rather than wrap: Next on the last step stays there.
        var next = Math.Clamp(current + by, 0, TrainingSteps.Count - 1);
        foreach (var s in TrainingSteps) s.IsCurrent = s.Index == next;
        _selection.Clear();
        // Selecting the step's object makes the inspector and canvas highlight it.
        _selection.Add(TrainingSteps[next].ObjectId);
        Refresh();
    }

    /// <summary>Whether the selection stands in the relation, exactly at the current positions, and why.</summary>
    [RelayCommand]
    private void CheckRelation(GeoRelationKind kind)
    {
        // Selected objects that still have a figure, in selection order; the linear ones and the
        // points are then taken in that order.
        var figs = _selection.Select(Find).Where(o => o?.Figure is not null).Select(o => (o!.Id, F: o.Figure!)).ToList();
        var tol = Scene.Tolerance;
        var linear = figs.Where(f => f.F.IsLinear).ToList();
        var points = figs.Where(f => f.F.Kind == GeoFigureKind.Point).ToList();
        bool? verdict = null;
        string symbol = string.Empty, names = string.Empty, why = string.Empty;
        switch (kind)
        {
            // Each case runs only when the selection has exactly the number of figures of that
            // kind; any other selection leaves the verdict null and shows what to select.
            case GeoRelationKind.Perpendicular or GeoRelationKind.Parallel when linear.Count == 2:
                var (d1, d2) = (linear[0].F.Direction, linear[1].F.Direction);
                verdict = kind == GeoRelationKind.Perpendicular
                    ? GeoRelations.ArePerpendicular(linear[0].F, linear[1].F, tol)
                    : GeoRelations.AreParallel(linear[0].F, linear[1].F, tol);
                symbol = kind == GeoRelationKind.Perpendicular ? " ⟂ " : " ∥ ";
                names = Name(linear[0].Id) + symbol + Name(linear[1].Id);
                // The verdict comes from GeoRelations with the scene tolerance; the text shows the
                // raw numbers, so directions (1, 2) and (−2, 1) give a dot product of 1·(−2) + 2·1
                // = 0.
                why = kind == GeoRelationKind.Perpendicular
                    ? StringTranslate.Tr("Directions {0} and {1}: their dot product is {2}, and perpendicular means 0.", V(d1), V(d2), N(d1.Dot(d2)))
                    : StringTranslate.Tr("Directions {0} and {1}: their cross product is {2}, and parallel means 0.", V(d1), V(d2), N(d1.Cross(d2)));
                break;
            case GeoRelationKind.Collinear when points.Count == 3:
                verdict = GeoRelations.AreCollinear(points[0].F, points[1].F, points[2].F, tol);
                names = string.Join(", ", points.Select(p => Name(p.Id))) + StringTranslate.Tr(" on one line");
                // Half the cross product's size is the triangle's area: for (0, 0), (2, 0) and (1,
                // 1) the cross is 2·1 − 0·1 = 2, so the area is 1.
                why = StringTranslate.Tr("The triangle they make has area {0}, and collinear means 0.",
                    N(Math.Abs((points[1].F.A - points[0].F.A).Cross(points[2].F.A - points[0].F.A)) / 2));
                break;
            case GeoRelationKind.Concurrent when linear.Count == 3:
                verdict = GeoRelations.AreConcurrent(linear[0].F, linear[1].F, linear[2].F, tol);
                names = string.Join(", ", linear.Select(l => Name(l.Id))) + StringTranslate.Tr(" through one point");
                // Only the first two lines' meet is computed, to explain the verdict in words.
                var meet = GeoOps.IntersectLines(linear[0].F.A, linear[0].F.B, linear[1].F.A, linear[1].F.B, tol);
                why = meet.Validity == GeoValidity.Defined
                    ? StringTranslate.Tr("The first two meet at {0}; the third {1} through it.", GeoPresentation.FormatCoordinates(meet.Point, 3), verdict == true ? StringTranslate.Tr("passes") : StringTranslate.Tr("does not pass"))
                    : StringTranslate.Tr("The first two do not meet.");
                break;
            case GeoRelationKind.EqualLength when linear.Count == 2:
                verdict = GeoRelations.AreEqualLength(linear[0].F, linear[1].F, tol);
                names = Name(linear[0].Id) + " = " + Name(linear[1].Id);
                // Lengths are measured between each figure's two defining points A and B.
                why = StringTranslate.Tr("{0} measures {1} and {2} measures {3}.", Name(linear[0].Id), N(linear[0].F.A.DistanceTo(linear[0].F.B)),
                    Name(linear[1].Id), N(linear[1].F.A.DistanceTo(linear[1].F.B)));
                break;
            case GeoRelationKind.PointOnObject when points.Count == 1 && figs.Count == 2:
                // The one figure in the pair that is not the point.
                var path = figs.First(f => f.F.Kind != GeoFigureKind.Point);
                verdict = path.F.Kind == GeoFigureKind.Circle
                    ? GeoRelations.IsOnCircle(points[0].F, path.F, tol)
                    : GeoRelations.IsOnLinear(points[0].F, path.F, tol);
                names = Name(points[0].Id) + StringTranslate.Tr(" on ") + Name(path.Id);
                // The same distance hit testing uses, so past a segment's end it is the distance
                // to that end.
                why = StringTranslate.Tr("Its distance to {0} is {1}.", Name(path.Id), N(Distance(path.F, points[0].F.A)));
                break;
        }
        RelationIsTrue = verdict;
        if (verdict is null)
        {
            RelationText = string.Empty;
            RelationDisclaimer = string.Empty;
            RelationExplanationTitle = StringTranslate.Tr("Select first");
            RelationExplanation = kind switch
            {
                GeoRelationKind.Collinear => StringTranslate.Tr("Select three points."),
                GeoRelationKind.Concurrent => StringTranslate.Tr("Select three lines or segments."),
                GeoRelationKind.PointOnObject => StringTranslate.Tr("Select a point and a line, segment or circle."),
                _ => StringTranslate.Tr("Select two lines or segments."),
            };
            return;
        }
        // Reads, for example, "Yes: AB ⟂ CD" or "No: not AB ⟂ CD".
        RelationText = (verdict == true ? StringTranslate.Tr("Yes: ") : StringTranslate.Tr("No: not ")) + names;
        RelationDisclaimer = StringTranslate.Tr("Checked exactly at the current positions; drag a point to see whether it stays true.");
        RelationExplanationTitle = StringTranslate.Tr("Why");
        RelationExplanation = why;
    }

    // ── working ────────────────────────────────────────────────────────────

    [RelayCommand]
    private void PushWorking()
    {
        // With nothing inspected there is no line to push.
        if (string.IsNullOrEmpty(TapeLine)) return;
        // Tagged "geometry" on the tape; the local list below is updated even without a tape.
        _tape?.Tape.AppendAnnotation(StringTranslate.Tr("Geometry: {0}", TapeLine), ["geometry"]);
        PushedWorking.Add(TapeLine);
        OnPropertyChanged(nameof(ShowPushedWorking));
    }

    // ── projection ─────────────────────────────────────────────────────────

    /// <summary>Projects the session's scene: canvas, object rows, selection, inspector, chips, timeline and history.</summary>
    private void Refresh()
    {
        // The session may have replaced its scene through undo, redo or a drag.
        Scene = _session.Scene;
        // Stale ids are dropped first, since deletes and history moves can remove objects that are
        // still selected or hidden.
        _selection.RemoveAll(id => Find(id) is null);
        _hidden.RemoveWhere(id => Find(id) is null);
        SelectedIds = _selection.ToList();
        Objects.Clear();
        foreach (var obj in Scene.Objects)
            Objects.Add(new GeoObjectRowVm(obj.Id, Name(obj.Id), Glyph(obj.Kind), Dependency(obj), Hue(obj.Kind), obj.Validity != GeoValidity.Defined)
            {
                IsSelected = _selection.Contains(obj.Id),
                IsVisible = !_hidden.Contains(obj.Id),
            });
        // Built after pruning, so it never inspects a removed object.
        BuildInspector();
        _pinned.RemoveWhere(p => Find(p.Id) is null);
        // Chips whose object lost its figure drop out through the null filter.
        Chips = _pinned.Select(p => Measure(p.Id, p.Field)).Where(m => m is not null).Select(m => new GeoChip(m!.Value.Anchor, m.Value.Text)).ToList();
        // One step per scene object in scene order, numbered from 1, for example "3. C  midpoint
        // of A, B".
        TrainingSteps = Scene.Objects.Select((o, i) => new GeoStepVm(i, o.Id, $"{i + 1}. {Name(o.Id)}  {Dependency(o)}")).ToList();
        RenderVersion++;
        // These computed properties have no setters, so their change is announced here.
        foreach (var name in new[] { nameof(CanUndo), nameof(CanRedo), nameof(HasSelection), nameof(InspectorEmpty), nameof(CanSaveSelectedTransform) })
            OnPropertyChanged(name);
    }

    private void BuildInspector()
    {
        // The inspector follows the last selected object; one without a figure shows as nothing
        // selected.
        if (_selection.Count == 0 || Find(_selection[^1]) is not { Figure: { } figure } obj)
        {
            InspectorTitle = StringTranslate.Tr("Nothing selected");
            InspectorTypeLine = string.Empty;
            Inspector = [];
            TapeLine = string.Empty;
            return;
        }
        InspectorTitle = Name(obj.Id);
        // For example "Point · midpoint of A, B"; a free point has no dependency and shows its
        // kind alone.
        InspectorTypeLine = obj.Kind + (Dependency(obj) is { Length: > 0 } dep ? " · " + dep : string.Empty);
        var fields = figure.Kind switch
        {
            GeoFigureKind.Point => new[] { GeoMeasureField.X, GeoMeasureField.Y },
            GeoFigureKind.Segment or GeoFigureKind.Vector => [GeoMeasureField.Length, GeoMeasureField.Slope],
            GeoFigureKind.Line or GeoFigureKind.Ray => [GeoMeasureField.Slope],
            GeoFigureKind.Circle => [GeoMeasureField.Radius, GeoMeasureField.Circumference, GeoMeasureField.Area],
            _ => [],
        };
        // Measure cannot return null here, because the object was just found with a figure; only
        // the first row gets true as its third argument.
        Inspector = fields.Select((f, i) => (F: f, M: Measure(obj.Id, f)!.Value))
            .Select((x, i) => new GeoMeasurementRowVm(x.M.Label, x.M.Value, i == 0, Hue(obj.Kind), x.F, [obj.Id]) { IsPinned = _pinned.Contains((obj.Id, x.F)) })
            .ToList();
        // A point gives "A = (x, y)" with 4 decimals; other figures use their first measurement,
        // such as "length AB = …" for an unlabelled segment from A to B.
        TapeLine = Inspector.Count == 0 ? Name(obj.Id)
            : obj.Kind == GeoFigureKind.Point ? $"{Name(obj.Id)} = {GeoPresentation.FormatCoordinates(figure.A, 4)}"
            : $"{Inspector[0].Label} {Name(obj.Id)} = {Inspector[0].Value}";
    }

    /// <summary>One measurement of an object: its label, its value and where its chip sits.</summary>
    private (string Label, string Value, GeoVec2 Anchor, string Text)? Measure(int id, GeoMeasureField field)
    {
        // Null for a missing object or one without a figure, which Refresh filters out of the
        // chips.
        if (Find(id)?.Figure is not { } f) return null;
        var slope = f.IsLinear ? GeoOps.Slope(f.A, f.B, Scene.Tolerance) : default;
        var (label, value) = field switch
        {
            GeoMeasureField.X => ("x", N(f.A.X)),
            GeoMeasureField.Y => ("y", N(f.A.Y)),
            GeoMeasureField.Length => (StringTranslate.Tr("length"), N(f.A.DistanceTo(f.B))),
            GeoMeasureField.Slope => (StringTranslate.Tr("slope"), slope.IsVertical ? StringTranslate.Tr("undefined (vertical)") : N(slope.Value)),
            GeoMeasureField.Radius => (StringTranslate.Tr("radius"), N(f.Radius)),
            GeoMeasureField.Circumference => (StringTranslate.Tr("circumference"), N(2 * Pi * f.Radius)),
            _ => (StringTranslate.Tr("area"), N(Pi * f.Radius * f.Radius)),
        };
        // Segments and vectors anchor their chip at the midpoint; other figures anchor at A, which
        // is a point's position or a circle's centre.
        var anchor = f.Kind is GeoFigureKind.Segment or GeoFigureKind.Vector ? GeoOps.Midpoint(f.A, f.B) : f.A;
        return (label, value, anchor, $"{label} {Name(id)} = {value}");
    }

    /// <summary>
    /// π to decimal precision, so circle measures stay in decimal arithmetic.
    /// </summary>
    private const decimal Pi = 3.1415926535897932384626433833m;

    private GeoObject? Find(int id) => Scene.Find(id);

    /// <summary>
    /// "?" when the object is gone, so names built from parents never fail.
    /// </summary>
    private string Label(int id) => Find(id)?.Style.Label ?? "?";

    /// <summary>A point by its label; a segment, ray or line by its two points; a circle by its centre.</summary>
    private string Name(int id)
    {
        // A non-empty label always wins; otherwise the name is built from the parents' labels, so
        // an unlabelled segment from A to B is "AB".
        if (Find(id) is not { } o) return "?";
        if (o.Style.Label is { Length: > 0 } label) return label;
        var parents = string.Concat(o.ParentIds.Select(Label));
        return o.Generator switch
        {
            GeoGenerator.Segment => parents,
            GeoGenerator.Line => StringTranslate.Tr("line {0}", parents),
            GeoGenerator.CircleCenterPoint or GeoGenerator.CircleCenterRadius => StringTranslate.Tr("circle {0}", Label(o.ParentIds[0])),
            GeoGenerator.PerpendicularLine => StringTranslate.Tr("⟂ {0}", Label(o.ParentIds[0])),
            GeoGenerator.ParallelLine => StringTranslate.Tr("∥ {0}", Label(o.ParentIds[0])),
            _ => o.Kind + " " + o.Id.ToString(CultureInfo.InvariantCulture),
        };
    }

    private string Dependency(GeoObject o)
    {
        // Parents are named with Name, so unlabelled parents still read sensibly.
        var names = string.Join(", ", o.ParentIds.Select(Name));
        return o.Generator switch
        {
            GeoGenerator.FreePoint => string.Empty,
            GeoGenerator.Segment => StringTranslate.Tr("segment {0}", names),
            GeoGenerator.Line => StringTranslate.Tr("line through {0}", names),
            GeoGenerator.CircleCenterPoint => StringTranslate.Tr("centre {0}, through {1}", Name(o.ParentIds[0]), Name(o.ParentIds[1])),
            GeoGenerator.CircleCenterRadius => StringTranslate.Tr("centre {0}, radius {1}", Name(o.ParentIds[0]), N(o.Params.Radius ?? 0)),
            GeoGenerator.Midpoint => StringTranslate.Tr("midpoint of {0}", names),
            GeoGenerator.PerpendicularLine => StringTranslate.Tr("through {0}, ⟂ {1}", Name(o.ParentIds[0]), Name(o.ParentIds[1])),
            GeoGenerator.ParallelLine => StringTranslate.Tr("through {0}, ∥ {1}", Name(o.ParentIds[0]), Name(o.ParentIds[1])),
            GeoGenerator.ReflectAcrossLine => StringTranslate.Tr("{0} mirrored in {1}", Name(o.ParentIds[0]), Name(o.ParentIds[1])),
            GeoGenerator.LineLineIntersection or GeoGenerator.LineCircleIntersection or GeoGenerator.CircleCircleIntersection =>
                StringTranslate.Tr("meet of {0}", names),
            GeoGenerator.ApplyTransform => StringTranslate.Tr("{0} under {1}", Name(o.ParentIds[0]), Name(o.ParentIds[1])),
            _ => StringTranslate.Tr("{0} of {1}", o.Generator, names),
        };
    }

    private static string Glyph(GeoFigureKind kind) => kind switch
    {
        GeoFigureKind.Point => "•",
        GeoFigureKind.Segment => "—",
        GeoFigureKind.Ray => "→",
        GeoFigureKind.Line => "↔",
        GeoFigureKind.Vector => "↗",
        GeoFigureKind.Circle or GeoFigureKind.Arc => "○",
        GeoFigureKind.Polygon => "▱",
        _ => "T",
    };

    private static GeoHueRole Hue(GeoFigureKind kind) => kind switch
    {
        GeoFigureKind.Point => GeoHueRole.Accent,
        GeoFigureKind.Circle or GeoFigureKind.Arc => GeoHueRole.Green,
        _ => GeoHueRole.Blue,
    };

    private string NextPointLabel()
    {
        // Every label in use, including those of non-points, so a new letter never repeats one
        // already shown.
        var used = Scene.Objects.Select(o => o.Style.Label).ToHashSet();
        // Tries A to Z, then A1 to Z1, then A2 and so on; with A to Z all taken, the next label is
        // A1. The loop always returns, because the set of used labels is finite.
        for (var round = 0; ; round++)
            for (var c = 'A'; c <= 'Z'; c++)
            {
                var label = round == 0 ? c.ToString() : c + round.ToString(CultureInfo.InvariantCulture);
                if (!used.Contains(label)) return label;
            }
    }

    private static string N(decimal v) => GeoPresentation.FormatNumber(v, 4);

    private static string V(GeoVec2 v) => GeoPresentation.FormatCoordinates(v, 3);

    private static IReadOnlyList<GeoToolGroupVm> BuildGroups()
    {
        // The group kind is passed both to the tool and to its group, and steps become the
        // definition's ordered picks.
        static GeoToolVm Tool(GeoToolKind kind, GeoToolGroupKind group, string label, string icon, string key, GeoEntryKind entry, params GeoToolStep[] steps) =>
            new(new GeoToolDefinition(kind, group, label, icon, key, steps, entry));
        static GeoToolStep Pick(GeoPickKind kind, string prompt) => new(kind, prompt);
        var pointPrompt = "Click a place or a point";
        return
        [
            new(GeoToolGroupKind.Edit, "Move", "move", "Select and drag", [Tool(GeoToolKind.Move, GeoToolGroupKind.Edit, "Move", "move", "V", GeoEntryKind.None)]),
            new(GeoToolGroupKind.Points, "Points", "point", "Points, midpoints and meets",
            [
                Tool(GeoToolKind.Point, GeoToolGroupKind.Points, "Point", "point", "P", GeoEntryKind.Coordinates, Pick(GeoPickKind.Point, "Click a place, or type x, y")),
                Tool(GeoToolKind.Midpoint, GeoToolGroupKind.Points, "Midpoint", "midpoint", "M", GeoEntryKind.None, Pick(GeoPickKind.Point, "First point"), Pick(GeoPickKind.Point, "Second point")),
                Tool(GeoToolKind.Intersection, GeoToolGroupKind.Points, "Intersection", "intersection", "I", GeoEntryKind.None, Pick(GeoPickKind.Path, "Pick a line or circle"), Pick(GeoPickKind.Path, "Pick a second line or circle")),
            ]),
            new(GeoToolGroupKind.Lines, "Lines", "segment", "Segments, lines, perpendiculars and parallels",
            [
                Tool(GeoToolKind.Segment, GeoToolGroupKind.Lines, "Segment", "segment", "S", GeoEntryKind.None, Pick(GeoPickKind.Point, pointPrompt), Pick(GeoPickKind.Point, "Second point")),
                Tool(GeoToolKind.Line, GeoToolGroupKind.Lines, "Line", "line", "L", GeoEntryKind.None, Pick(GeoPickKind.Point, pointPrompt), Pick(GeoPickKind.Point, "Second point")),
                Tool(GeoToolKind.Perpendicular, GeoToolGroupKind.Lines, "Perpendicular", "perpendicular", "", GeoEntryKind.None, Pick(GeoPickKind.Point, "Through which point?"), Pick(GeoPickKind.Linear, "Pick a line or segment")),
                Tool(GeoToolKind.Parallel, GeoToolGroupKind.Lines, "Parallel", "parallel", "", GeoEntryKind.None, Pick(GeoPickKind.Point, "Through which point?"), Pick(GeoPickKind.Linear, "Pick a line or segment")),
            ]),
            new(GeoToolGroupKind.Circles, "Circles", "circle", "Circles by a point or a radius",
            [
                Tool(GeoToolKind.Circle, GeoToolGroupKind.Circles, "Circle through a point", "circle", "C", GeoEntryKind.None, Pick(GeoPickKind.Point, "Centre"), Pick(GeoPickKind.Point, "A point on the circle")),
                Tool(GeoToolKind.CircleRadius, GeoToolGroupKind.Circles, "Circle with radius", "circle", "R", GeoEntryKind.Radius, Pick(GeoPickKind.Point, "Centre")),
            ]),
            new(GeoToolGroupKind.Transforms, "Transforms", "reflect", "Reflections",
            [
                Tool(GeoToolKind.Reflect, GeoToolGroupKind.Transforms, "Reflect in a line", "reflect", "", GeoEntryKind.None, Pick(GeoPickKind.Point, "Point to reflect"), Pick(GeoPickKind.Linear, "Mirror line")),
            ]),
        ];
    }
}
