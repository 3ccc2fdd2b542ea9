using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Input;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Settings;
using Meldero.Desktop.Spreadsheet;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels.School;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.ViewModels;

/// <summary>
/// School mode: the rail of tool surfaces and the surface it is on. Each surface is made the first
/// time the rail opens it and kept, so its work stays across rail changes.
/// </summary>
public sealed partial class SchoolModeViewModel : ObservableObject
{
    private static readonly SchoolSurfaceKind[] FooterKinds =
    [
        SchoolSurfaceKind.Database, SchoolSurfaceKind.Python, SchoolSurfaceKind.Financial, SchoolSurfaceKind.Settings,
    ];

    private readonly DesktopTapeSession _session;
    private readonly DisplayFormatSettings _format;
    private readonly IStringProvider? _strings;
    private readonly Dictionary<SchoolSurfaceKind, object> _surfaces = new();
    private readonly Statistics.StatisticsEngine _statistics = new();
    private readonly GraphFunctionCompiler _graphs = new();
    private readonly ISettingsStore? _settings;
    private readonly TapeVisibilityState? _tapeChrome;

    public SchoolModeViewModel(DesktopTapeSession session, DisplayFormatSettings format, IStringProvider? strings = null,
        ISettingsStore? settings = null, TapeVisibilityState? tapeChrome = null)
    {
        _settings = settings;
        _tapeChrome = tapeChrome;
        _strings = strings;
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _format = format ?? throw new ArgumentNullException(nameof(format));
        foreach (var kind in Enum.GetValues<SchoolSurfaceKind>())
            (FooterKinds.Contains(kind) ? RailFooterItems : RailItems).Add(Item(kind));
        NavigateTo(RailItems[0]);
    }

    /// <summary>Home and the tools, in <see cref="SchoolSurfaceKind"/> order.</summary>
    public ObservableCollection<SchoolSurfaceItem> RailItems { get; } = new();

    /// <summary>Database, Python, Financial and Settings, at the foot of the rail.</summary>
    public ObservableCollection<SchoolSurfaceItem> RailFooterItems { get; } = new();

    /// <summary>The view model of the surface the rail is on; the shell's templates pick its view.</summary>
    [ObservableProperty]
    private object? _activeSurfaceContent;

    [RelayCommand]
    private void NavigateTo(SchoolSurfaceItem? item)
    {
        if (item is null || !item.IsEnabled)
            return;
        foreach (var other in RailItems.Concat(RailFooterItems))
            other.IsActive = ReferenceEquals(other, item);
        if (!_surfaces.TryGetValue(item.Kind, out var surface))
            _surfaces[item.Kind] = surface = CreateSurface(item);
        ActiveSurfaceContent = surface;
    }

    /// <summary>The surface of a rail item; a surface without an arm shows the placeholder.</summary>
    private object CreateSurface(SchoolSurfaceItem item) => item.Kind switch
    {
        SchoolSurfaceKind.Home => new SchoolHomeViewModel(RailItems.Skip(1).ToArray(), NavigateToCommand),
        SchoolSurfaceKind.Equation => new ViewModels.School.Equation.SchoolEquationViewModel(),
        SchoolSurfaceKind.Inequality => new ViewModels.School.Inequality.SchoolInequalityViewModel(),
        SchoolSurfaceKind.BaseN => new ViewModels.School.BaseN.SchoolBaseNViewModel(),
        SchoolSurfaceKind.Recursion => new ViewModels.School.Recursion.SchoolRecursionViewModel(),
        SchoolSurfaceKind.Calculate => new SchoolCalculateViewModel(_session, _format, _strings, _tapeChrome ?? new TapeVisibilityState()),
        SchoolSurfaceKind.Statistics => new School.Statistics.SchoolStatisticsViewModel(_statistics),
        SchoolSurfaceKind.Distribution => new School.Distribution.SchoolDistributionViewModel(_statistics),
        SchoolSurfaceKind.GraphTable => new SchoolGraphViewModel(_graphs),
        SchoolSurfaceKind.Graph3D => Graph3D(),
        SchoolSurfaceKind.Spreadsheet => new School.Spreadsheet.SchoolSpreadsheetViewModel(_session, _format,
            _settings is null ? null : SpreadsheetFiles.Create(_settings is JsonSettingsStore json ? json.Folder : JsonSettingsStore.DefaultFolder, _settings)),
        SchoolSurfaceKind.Geometry => new School.Geometry.SchoolGeometryViewModel(_session),
        SchoolSurfaceKind.Percents => new School.Percents.SchoolPercentsViewModel(),
        SchoolSurfaceKind.ProbSim => new School.ProbabilitySimulation.SchoolProbabilitySimulationViewModel(),
        _ => new SchoolSurfacePlaceholderViewModel(item.Kind, item.Label, Loc.Get("school.placeholder.note", item.Label)),
    };

    /// <summary>Graph 3D opens on its seeded scene: z1 = x² − y², a sphere, and rows switched off to try.</summary>
    private static SchoolGraph3DViewModel Graph3D()
    {
        var graph = new SchoolGraph3DViewModel(new GraphSurfaceEngine());
        graph.SeedOpeningScene();
        return graph;
    }

    private static SchoolSurfaceItem Item(SchoolSurfaceKind kind)
    {
        var key = "school.rail." + kind.ToString().ToLowerInvariant();
        var icon = (string)typeof(SchoolIcons).GetField(kind.ToString())!.GetValue(null)!;
        return new SchoolSurfaceItem(kind, Loc.Get(key), icon, Loc.Get(key + ".description"));
    }
}
