/*
 * Drives the Engineer mode: a rail of surface items built from a fixed list of kinds, a selection
 * that marks one item and exposes its view model, and a cache that fills with one view model per
 * kind. The constructor's services and the mode's own function and unit registries are handed on
 * to a surface only when that surface is first made. Calculate is wired so each new history entry
 * is appended to the docked tape, and the Constants surface inserts names into Calculate and then
 * switches to it. Dispose disposes each cached surface that implements IDisposable.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Input;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Notebook;
using Meldero.Desktop.Settings;
using Meldero.Desktop.Tape;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Units;

namespace Meldero.Desktop.ViewModels.Engineer;

/// <summary>One item of the Engineer rail: the surface it opens, its title and icon.</summary>
public sealed partial class EngineerSurfaceItem : ObservableObject
{
    public EngineerSurfaceItem(EngineerSurfaceKind kind, string title, string icon)
    {
        Kind = kind;
        Title = title;
        Icon = icon;
    }

    public EngineerSurfaceKind Kind { get; }
    public string Title { get; }
    public string Icon { get; }

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// The Engineer mode: a rail of surfaces (<see cref="EngineerSurfaceKind"/>) and the open one.
/// Each surface's view model is made on first use and kept, so a surface keeps its work.
/// </summary>
public sealed partial class EngineerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Surface adds a kind to this cache on its first call and nothing removes it, so switching
    /// away and back returns the same instance with its state.
    /// </summary>
    private readonly Dictionary<EngineerSurfaceKind, object> _surfaces = new();
    private readonly DesktopTapeSession _session;
    private readonly DisplayFormatSettings _format;
    /// <summary>
    /// One function registry and one unit registry serve this mode; Calculate gets both, and the
    /// Units surface gets the same unit registry.
    /// </summary>
    private readonly NumericFunctionRegistry _functions = new();
    private readonly UnitRegistry _units = new();

    private readonly ICasNotebookFilePicker? _openPicker;
    private readonly ICasNotebookSaveLocationPicker? _savePicker;
    private readonly TapeVisibilityState? _tapeChrome;
    private readonly string? _casRecoveryFolder;
    private readonly SettingsRoot? _settings;

    public EngineerViewModel(DesktopTapeSession session, DisplayFormatSettings format,
        ICasNotebookFilePicker? openPicker = null, ICasNotebookSaveLocationPicker? savePicker = null,
        TapeVisibilityState? tapeChrome = null, string? casRecoveryFolder = null, SettingsRoot? settings = null)
    {
        _settings = settings;
        _tapeChrome = tapeChrome;
        _casRecoveryFolder = casRecoveryFolder;
        _openPicker = openPicker;
        _savePicker = savePicker;
        // Only session and format are required; the pickers, tape chrome, recovery folder and
        // settings may be null and are passed on as they are.
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _format = format ?? throw new ArgumentNullException(nameof(format));
        // The docked tape's expand command comes from the tape chrome when one is given, and is
        // null otherwise.
        DockedTape = new DockedTapeViewModel(new DisplayNumberFormatter(format), tapeChrome?.ExpandCommand);
        // Titles go through StringTranslate.Tr. Calculate, Cas and Const use set keys, and every
        // other kind uses its enum name, so Matrix is looked up as "Matrix".
        Surfaces = new ObservableCollection<EngineerSurfaceItem>(
            SurfaceKinds.Select(k => new EngineerSurfaceItem(k, StringTranslate.Tr(k switch
            {
                EngineerSurfaceKind.Calculate => "Calculate",
                EngineerSurfaceKind.Cas => "CAS",
                EngineerSurfaceKind.Const => "Constants",
                var other => other.ToString(),
            }), Icon(k))));
        // Selecting the first rail item makes the Calculate view model during construction, so its
        // history is tied to the docked tape before any other surface opens.
        Select(Surfaces[0]);
    }

    /// <summary>The surfaces that have their view here, in the card's order.</summary>
    public static IReadOnlyList<EngineerSurfaceKind> SurfaceKinds { get; } =
    [
        EngineerSurfaceKind.Calculate,
        EngineerSurfaceKind.Cas,
        EngineerSurfaceKind.Matrix,
        EngineerSurfaceKind.Vector,
        EngineerSurfaceKind.Units,
        EngineerSurfaceKind.Const,
        EngineerSurfaceKind.Plot,
        EngineerSurfaceKind.Numeric,
    ];

    public ObservableCollection<EngineerSurfaceItem> Surfaces { get; }

    /// <summary>The Calculate results, as the docked tape shows them.</summary>
    public DockedTapeViewModel DockedTape { get; }

    [ObservableProperty]
    private object? _activeSurface;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCalculateActive))]
    private EngineerSurfaceKind _activeKind;

    public bool IsCalculateActive => ActiveKind == EngineerSurfaceKind.Calculate;

    /// <summary>
    /// This goes through Surface, so reading it creates Calculate if it is missing. The cast holds
    /// because the cache stores CreateCalculate's result under that kind.
    /// </summary>
    public EngineerCalculateViewModel Calculate => (EngineerCalculateViewModel)Surface(EngineerSurfaceKind.Calculate);

    [RelayCommand]
    private void Select(EngineerSurfaceItem? item)
    {
        if (item is null)
            return;
        // Only the chosen item ends up selected; every other item on the rail is cleared.
        foreach (var s in Surfaces)
            s.IsSelected = s == item;
        ActiveKind = item.Kind;
        ActiveSurface = Surface(item.Kind);
    }

    /// <summary>
    /// The rail item is looked up by kind; a kind not on the rail gives null, which the item
    /// overload ignores.
    /// </summary>
    public void Select(EngineerSurfaceKind kind) => Select(Surfaces.FirstOrDefault(s => s.Kind == kind));

    /// <summary>The surface's view model, made on first use.</summary>
    public object Surface(EngineerSurfaceKind kind)
    {
        if (_surfaces.TryGetValue(kind, out var surface))
            return surface;
        // Any kind not listed throws ArgumentOutOfRangeException, and nothing is cached for it.
        surface = kind switch
        {
            EngineerSurfaceKind.Calculate => CreateCalculate(),
            EngineerSurfaceKind.Cas => new EngineerCasViewModel(_openPicker, _savePicker, _casRecoveryFolder, _settings),
            EngineerSurfaceKind.Matrix => new EngineerMatrixViewModel(),
            EngineerSurfaceKind.Vector => new EngineerVectorViewModel(),
            EngineerSurfaceKind.Units => new EngineerUnitsViewModel(_units),
            EngineerSurfaceKind.Const => new EngineerConstantsViewModel(InsertIntoCalculate),
            EngineerSurfaceKind.Plot => new EngineerPlotViewModel(),
            EngineerSurfaceKind.Numeric => new EngineerNumericViewModel(),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "This surface has no view yet."),
        };
        _surfaces[kind] = surface;
        return surface;
    }

    private EngineerCalculateViewModel CreateCalculate()
    {
        var calculate = new EngineerCalculateViewModel(_session, _functions, _units, _format, tapeChrome: _tapeChrome);
        // Each result also lands on the docked tape beside the calculator.
        calculate.History.CollectionChanged += (_, e) =>
        {
            // Only additions reach the tape. Removals and resets carry no NewItems, so clearing
            // the history leaves the tape's entries in place.
            if (e.NewItems is null)
                return;
            // The negative flag is read from a leading true minus sign (−) in the result text, not
            // from an ASCII hyphen.
            foreach (EngineerHistoryEntry entry in e.NewItems)
                DockedTape.AppendResultText(entry.ResultText, entry.ResultText.StartsWith('−'), entry.Expression);
        };
        return calculate;
    }

    /// <summary>A constant (or other name) goes into the calculator's line, which then opens.</summary>
    private void InsertIntoCalculate(string token)
    {
        Calculate.Machine.InsertName(token);
        Select(EngineerSurfaceKind.Calculate);
    }

    /// <summary>
    /// A kind without an icon of its own falls back to the settings icon.
    /// </summary>
    private static string Icon(EngineerSurfaceKind kind) => kind switch
    {
        EngineerSurfaceKind.Calculate => EngineerIcons.Calculate,
        EngineerSurfaceKind.Cas => EngineerIcons.Cas,
        EngineerSurfaceKind.Matrix => EngineerIcons.Matrix,
        EngineerSurfaceKind.Vector => EngineerIcons.Vector,
        EngineerSurfaceKind.Units => EngineerIcons.Units,
        EngineerSurfaceKind.Const => EngineerIcons.Const,
        EngineerSurfaceKind.Plot => EngineerIcons.Plot,
        EngineerSurfaceKind.Numeric => EngineerIcons.Numeric,
        _ => EngineerIcons.Settings,
    };

    public void Dispose()
    {
        // Only surfaces that were made get disposed, since kinds that were never opened have no
        // view model in the cache.
        foreach (var surface in _surfaces.Values.OfType<IDisposable>())
            surface.Dispose();
    }
}
