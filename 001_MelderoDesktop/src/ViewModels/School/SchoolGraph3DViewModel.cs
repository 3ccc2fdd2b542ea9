/*
 * Holds the state behind a 3D graph designer: an ordered list of surface expressions, a list of
 * primitives, camera angles, a sampling window and one selection shared by both lists. Entries in
 * both lists are numbered from 1. Changes to entries, the window or the grid size end in Rebuild.
 * Rebuild recompiles and samples each plottable surface, builds each primitive's mesh, and
 * publishes Scene and SceneItems as two index-aligned lists. Camera values reach a canvas only
 * after AttachCanvas, which also replays the last trace. Removing an entry renumbers the rest so
 * the indices stay 1..Count.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Controls.Plot3D;
using Meldero.Desktop.Input;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>
/// Owns the 3D graph designer: ordered surfaces and primitives, orbit
/// camera, inspector selection, and surface re-sampling. Geometry and
/// sampling live in the Plot3D controls.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed partial class SchoolGraph3DViewModel : ObservableObject
{
    /// <summary>
    /// Grid sizes are kept within MinGrid..MaxGrid by OnGridResolutionChanged, and DefaultGrid is
    /// the starting size.
    /// </summary>
    private const int DefaultGrid = 48;
    private const int MaxGrid = 64;
    private const int MinGrid = 2;

    /// <summary>
    /// Compiles expressions and binds compiled forms for sampling and tracing; the constructor
    /// rejects null.
    /// </summary>
    private readonly GraphSurfaceEngine _engine;
    /// <summary>
    /// Null until AttachCanvas; each canvas call checks for null, so the view model runs without a
    /// canvas.
    /// </summary>
    private IGraph3DCanvasBridge? _canvas;

    // Replayed onto the canvas once it attaches.
    private (int Index, double X, double Y, double Z)? _lastTrace;

    public SchoolGraph3DViewModel(
        GraphSurfaceEngine engine,
        IEnumerable<string>? initialSurfaces = null)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        Surfaces = [];
        Primitives = [];
        Scene = Array.Empty<Mesh3D>();
        SceneItems = Array.Empty<Graph3DSceneItem>();

        // With no list given, two entries are seeded: a saddle and an empty slot. A given sequence
        // is copied to an array before any entry is added.
        string[] seeds = initialSurfaces is null
            ? ["x^2 - y^2", string.Empty]
            : new List<string>(initialSurfaces).ToArray();
        // AddSurfaceEntry does not rebuild, so the single Rebuild below samples all seeds at once.
        foreach (string expression in seeds)
            AddSurfaceEntry(expression);

        Rebuild();
    }

    /// <summary>
    /// Assignments here can fire change hooks that rebuild or push the camera. The second surface
    /// is rewritten only when at least two exist. The method ends with the sphere selected, which
    /// also clears any surface selection.
    /// </summary>
    public void SeedOpeningScene()
    {
        XMin = -2;
        XMax = 2;
        YMin = -2;
        YMax = 2;
        if (Surfaces.Count > 1)
        {
            Surfaces[1].Expression = "0.6sin(xy)";
            Surfaces[1].IsEnabled = false;
        }

        ShowWireframe = true;
        ShowAxisBox = true;
        SelectPreset(Camera3DPreset.Iso);

        AddPrimitive(Graph3DPrimitiveKind.Sphere);
        // AddPrimitive appends, so the last element is the sphere just created.
        Graph3DPrimitiveEntry sphere = Primitives[^1];
        sphere.P1X = -1;
        sphere.P1Y = 1;
        sphere.P1Z = 2.4;
        sphere.Scalar1 = 0.7;

        AddPrimitive(Graph3DPrimitiveKind.Line);
        Primitives[^1].IsEnabled = false;

        // Adding the line set PickerKind to Line, so it is set back to Sphere here.
        PickerKind = Graph3DPrimitiveKind.Sphere;
        SelectPrimitive(sphere);
    }

    public ObservableCollection<Graph3DFunctionEntry> Surfaces { get; }
    public ObservableCollection<Graph3DPrimitiveEntry> Primitives { get; }

    [ObservableProperty]
    private Graph3DPrimitiveKind _pickerKind = Graph3DPrimitiveKind.Sphere;

    [ObservableProperty]
    private IReadOnlyList<Mesh3D> _scene;

    /// <summary>
    /// The scene as identity-carrying items, index-aligned with
    /// <see cref="Scene"/>.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<Graph3DSceneItem> _sceneItems;

    [ObservableProperty]
    private double _azimuth = 35;

    [ObservableProperty]
    private double _elevation = 26;

    [ObservableProperty]
    private double _distance = 10;

    [ObservableProperty]
    private double _xMin = -2, _xMax = 2, _yMin = -2, _yMax = 2;

    [ObservableProperty]
    private int _gridResolution = DefaultGrid;

    [ObservableProperty]
    private bool _showWireframe;

    [ObservableProperty]
    private bool _showAxisBox = true;

    [ObservableProperty]
    private Graph3DTool _tool;

    [ObservableProperty]
    private Graph3DFunctionEntry? _selectedSurface;

    [ObservableProperty]
    private Graph3DPrimitiveEntry? _selectedPrimitive;

    [ObservableProperty]
    private bool _hasTrace;

    [ObservableProperty]
    private int _traceHueIndex;

    [ObservableProperty]
    private string _traceLabel = string.Empty;

    [ObservableProperty]
    private string _traceX = string.Empty;

    [ObservableProperty]
    private string _traceY = string.Empty;

    [ObservableProperty]
    private string _traceZ = string.Empty;

    /// <summary>
    /// Counts enabled surfaces against the total; two of three enabled gives "2/3". Rebuild raises
    /// the change notice for this label.
    /// </summary>
    public string SurfaceCountLabel
    {
        get
        {
            int shown = 0;
            foreach (Graph3DFunctionEntry entry in Surfaces)
                if (entry.IsEnabled) shown++;
            return $"{shown}/{Surfaces.Count}";
        }
    }

    public string PrimitiveCountLabel =>
        Primitives.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Which preset the current orientation matches, or null when the
    /// camera is somewhere between presets.
    /// </summary>
    public Camera3DPreset? ActivePreset
    {
        get
        {
            // Angles are compared with exact double equality, so any orbit that leaves a preset's
            // exact angles makes this null.
            foreach (Camera3DPreset preset in new[]
            {
                Camera3DPreset.Top, Camera3DPreset.Front,
                Camera3DPreset.Side, Camera3DPreset.Iso,
            })
            {
                var (az, el) = PresetAngles(preset);
                if (Azimuth == az && Elevation == el)
                    return preset;
            }

            return null;
        }
    }

    /// <summary>
    /// Pushes the current camera at once. It then replays a trace that was picked before any canvas
    /// existed.
    /// </summary>
    public void AttachCanvas(IGraph3DCanvasBridge canvas)
    {
        _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
        ApplyCamera();
        if (_lastTrace is var (index, x, y, z))
            _canvas.SetTrace(index, x, y, z);
    }

    public Graph3DFunctionEntry AddSurfaceEntry(string expression)
    {
        // New entries are numbered Count + 1. This relies on existing indices being 1..Count,
        // which the reindex methods maintain.
        Graph3DFunctionEntry entry = new(Surfaces.Count + 1, expression, OnSurfaceChanged);
        Surfaces.Add(entry);
        return entry;
    }

    [RelayCommand]
    private void AddSurface()
    {
        AddSurfaceEntry(string.Empty);
        Rebuild();
    }

    [RelayCommand]
    private void RemoveSurface(Graph3DFunctionEntry? entry)
    {
        // Null entries and entries not in this list are ignored.
        if (entry is null || !Surfaces.Contains(entry)) return;
        // Selection is cleared before removal so it never points at a removed entry.
        if (ReferenceEquals(SelectedSurface, entry))
            SelectedSurface = null;
        Surfaces.Remove(entry);
        // Renumbering runs before Rebuild so the new meshes carry the new indices.
        ReindexSurfaces();
        Rebuild();
    }

    [RelayCommand]
    private void AddPrimitive(Graph3DPrimitiveKind kind)
    {
        // AddPrimitive is also the command that sets the picker to the added kind and selects the
        // new entry, clearing any surface selection.
        Graph3DPrimitiveEntry entry = Graph3DPrimitiveEntry.Create(
            kind, Primitives.Count + 1, OnPrimitiveChanged);
        Primitives.Add(entry);
        PickerKind = kind;
        SelectPrimitive(entry);
        Rebuild();
    }

    [RelayCommand]
    private void RemovePrimitive(Graph3DPrimitiveEntry? entry)
    {
        if (entry is null || !Primitives.Contains(entry)) return;
        if (ReferenceEquals(SelectedPrimitive, entry))
            SelectedPrimitive = null;
        Primitives.Remove(entry);
        ReindexPrimitives();
        Rebuild();
    }

    [RelayCommand]
    private void SelectPreset(Camera3DPreset preset)
    {
        var (az, el) = PresetAngles(preset);
        Azimuth = az;
        Elevation = el;
    }

    /// <summary>
    /// An unrecognised preset maps to the current angles, so selecting it changes nothing.
    /// </summary>
    private (double Azimuth, double Elevation) PresetAngles(Camera3DPreset preset) => preset switch
    {
        Camera3DPreset.Top => (0, 90),
        Camera3DPreset.Front => (0, 6),
        Camera3DPreset.Side => (90, 6),
        Camera3DPreset.Iso => (35, 26),
        _ => (Azimuth, Elevation),
    };

    [RelayCommand]
    private void ResetView()
    {
        // These are the Iso preset angles plus the default distance.
        Azimuth = 35;
        Elevation = 26;
        Distance = 10;
    }

    [RelayCommand]
    private void ToggleWireframe() => ShowWireframe = !ShowWireframe;

    [RelayCommand]
    private void ToggleAxisBox() => ShowAxisBox = !ShowAxisBox;

    [RelayCommand]
    private void SetTool(Graph3DTool tool) => Tool = tool;

    [RelayCommand]
    private void SelectSurface(Graph3DFunctionEntry? entry)
    {
        // Only one entry is selected at a time: choosing a surface clears the primitive. Each
        // assignment reruns UpdateSelectionFlags.
        SelectedSurface = entry;
        SelectedPrimitive = null;
    }

    [RelayCommand]
    private void SelectPrimitive(Graph3DPrimitiveEntry? entry)
    {
        SelectedPrimitive = entry;
        SelectedSurface = null;
    }

    /// <summary>
    /// Recomputes IsSelected on every entry of both lists by reference, so exactly the selected
    /// entry, if any, is flagged.
    /// </summary>
    private void UpdateSelectionFlags()
    {
        foreach (Graph3DFunctionEntry entry in Surfaces)
            entry.IsSelected = ReferenceEquals(entry, SelectedSurface);
        foreach (Graph3DPrimitiveEntry entry in Primitives)
            entry.IsSelected = ReferenceEquals(entry, SelectedPrimitive);
    }

    /// <summary>
    /// Reads the function value under a point picked on the canvas.
    /// </summary>
    public void TraceAt(int sourceIndex, double x, double y)
    {
        // sourceIndex is the surface's 1-based Index, not its position in the list.
        Graph3DFunctionEntry? entry = FindSurface(sourceIndex);
        if (entry?.Compiled is null) return;

        double z = SurfaceSampler.SafeEval(_engine.Bind(entry.Compiled), x, y);
        // NaN or infinite values are dropped, so the previous trace stays shown.
        if (double.IsNaN(z) || double.IsInfinity(z)) return;

        OnCanvasTrace(sourceIndex, x, y, z);
    }

    /// <summary>
    /// A spot was picked on the canvas.
    /// </summary>
    public void OnCanvasTrace(int sourceIndex, double x, double y, double z)
    {
        HasTrace = true;
        TraceLabel = $"z{sourceIndex}";
        // Hues cycle through 1..4: source 3 gives 3, and source 5 gives ((5-1)%4)+1 = 1.
        TraceHueIndex = ((sourceIndex - 1) % 4) + 1;
        TraceX = FormatValue(x);
        TraceY = FormatValue(y);
        TraceZ = FormatValue(z);
        // Kept so AttachCanvas can replay it onto a canvas that attaches later.
        _lastTrace = (sourceIndex, x, y, z);
        _canvas?.SetTrace(sourceIndex, x, y, z);
    }

    private void OnSurfaceChanged(Graph3DFunctionEntry entry)
    {
        // Recompiles only the changed entry, though Rebuild then recompiles every surface again.
        entry.Recompile(_engine.TryCompile(entry.Expression));
        Rebuild();
    }

    private void OnPrimitiveChanged(Graph3DPrimitiveEntry entry) => Rebuild();

    /// <summary>
    /// Re-sample every enabled surface in the current window and rebuild the
    /// scene. Grid is capped at 64.
    /// </summary>
    private void Rebuild()
    {
        List<Mesh3D> scene = [];
        List<Graph3DSceneItem> items = [];

        foreach (Graph3DFunctionEntry entry in Surfaces)
        {
            // Each surface is recompiled on every rebuild, so window or grid changes also re-read
            // the expressions.
            entry.Recompile(_engine.TryCompile(entry.Expression));
            if (!entry.IsPlottable || entry.Compiled is null) continue;

            Mesh3D mesh = SurfaceSampler.Sample(
                _engine.Bind(entry.Compiled),
                XMin, XMax, YMin, YMax,
                GridResolution, entry.Index);
            // Meshes without faces are left out of both lists, which keeps Scene and SceneItems
            // aligned.
            if (mesh.Faces.Count == 0) continue;

            scene.Add(mesh);
            // Surface items carry their hue index and a fixed Line kind. Primitive items below
            // carry their Index and real kind.
            items.Add(new Graph3DSceneItem(
                mesh,
                Graph3DSceneItemKind.Surface,
                entry.HueIndex,
                Graph3DPrimitiveKind.Line));
        }

        foreach (Graph3DPrimitiveEntry entry in Primitives)
        {
            var mesh = entry.BuildMesh(entry.Index);
            if (mesh is null || mesh.Faces.Count == 0) continue;
            scene.Add(mesh);
            items.Add(new Graph3DSceneItem(
                mesh,
                Graph3DSceneItemKind.Primitive,
                entry.Index,
                entry.Kind));
        }

        // The lists are replaced, not mutated, so the property change notices fire for bindings.
        Scene = scene;
        SceneItems = items;

        Dictionary<Graph3DPrimitiveKind, int> countByKind = new();
        foreach (Graph3DPrimitiveEntry entry in Primitives)
        {
            int next = countByKind.TryGetValue(entry.Kind, out int count) ? count + 1 : 1;
            countByKind[entry.Kind] = next;
            entry.DisplayName = $"{entry.Kind} {next}";
        }

        OnPropertyChanged(nameof(SurfaceCountLabel));
        OnPropertyChanged(nameof(PrimitiveCountLabel));
    }

    private void ApplyCamera()
    {
        if (_canvas is null) return;
        // The canvas's width, height and perspective are kept; only orientation and distance come
        // from this view model.
        Camera3D current = _canvas.Camera;
        Camera3D camera = Camera3D.ForDesignerOrientation(
            Azimuth, Elevation, Distance,
            current.Width, current.Height, current.Perspective);
        _canvas.SetCamera(camera);
    }

    /// <summary>
    /// Linear search by Index; returns null when no surface has that number.
    /// </summary>
    private Graph3DFunctionEntry? FindSurface(int index)
    {
        foreach (Graph3DFunctionEntry entry in Surfaces)
            if (entry.Index == index) return entry;
        return null;
    }

    private void ReindexSurfaces()
    {
        // Entries already at the right number are kept. Removing index 2 from [1,2,3] leaves
        // [1,3], and position 1 (index 3) is replaced with an entry numbered 2.
        for (int i = 0; i < Surfaces.Count; i++)
        {
            if (Surfaces[i].Index == i + 1) continue;
            Graph3DFunctionEntry old = Surfaces[i];
            // A fresh entry is built rather than mutated. Only the expression, the enabled and
            // selected flags, and the callback carry over; the compile result comes from the next
            // Rebuild.
            Graph3DFunctionEntry renumbered = new(i + 1, old.Expression, OnSurfaceChanged)
            {
                IsEnabled = old.IsEnabled,
                IsSelected = old.IsSelected,
            };
            Surfaces[i] = renumbered;
            // The selection moves to the replacement so it survives renumbering.
            if (ReferenceEquals(SelectedSurface, old))
                SelectedSurface = renumbered;
        }
    }

    private void ReindexPrimitives()
    {
        for (int i = 0; i < Primitives.Count; i++)
        {
            if (Primitives[i].Index == i + 1) continue;
            Graph3DPrimitiveEntry old = Primitives[i];
            // WithIndex supplies the replacement, and the selection follows it below.
            Primitives[i] = old.WithIndex(i + 1);
            if (ReferenceEquals(SelectedPrimitive, old))
                SelectedPrimitive = Primitives[i];
        }
    }

    /// <summary>
    /// Values within 1e-9 of a whole number print as that integer, so 2.0000000001 gives "2".
    /// Others print with up to eight decimals in invariant culture, so 0.125 gives "0.125".
    /// </summary>
    private static string FormatValue(double value)
    {
        // NaN and infinities print as an em dash.
        if (double.IsNaN(value) || double.IsInfinity(value))
            return "—";
        if (Math.Abs(value - Math.Round(value)) < 1e-9)
            return Math.Round(value).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        return value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
    }

    // ── Property change hooks ───────────────────────────────────────────

    partial void OnAzimuthChanged(double value) { ApplyCamera(); OnPropertyChanged(nameof(ActivePreset)); }

    /// <summary>
    /// Azimuth and Elevation both re-push the camera and refresh ActivePreset, since either angle
    /// can enter or leave a preset.
    /// </summary>
    partial void OnElevationChanged(double value) { ApplyCamera(); OnPropertyChanged(nameof(ActivePreset)); }

    /// <summary>
    /// Distance does not affect ActivePreset, so it only re-pushes the camera.
    /// </summary>
    partial void OnDistanceChanged(double value) => ApplyCamera();

    /// <summary>
    /// Each window bound change re-samples every surface; setting all four bounds, as
    /// SeedOpeningScene does, can rebuild up to four times.
    /// </summary>
    partial void OnXMinChanged(double value) => Rebuild();

    partial void OnXMaxChanged(double value) => Rebuild();

    partial void OnYMinChanged(double value) => Rebuild();

    partial void OnYMaxChanged(double value) => Rebuild();

    /// <summary>
    /// An out-of-range value is replaced, and the reassignment re-enters this hook, which then
    /// rebuilds once. For example, 100 becomes 64 and the scene is rebuilt at 64.
    /// </summary>
    partial void OnGridResolutionChanged(int value)
    {
        int clamped = Math.Clamp(value, MinGrid, MaxGrid);
        if (clamped != value)
            GridResolution = clamped;
        else
            Rebuild();
    }

    /// <summary>
    /// Both selection hooks refresh all flags, since changing either selection can clear the other.
    /// </summary>
    partial void OnSelectedSurfaceChanged(Graph3DFunctionEntry? value) => UpdateSelectionFlags();

    partial void OnSelectedPrimitiveChanged(Graph3DPrimitiveEntry? value) => UpdateSelectionFlags();
}
