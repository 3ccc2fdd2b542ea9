/*
 * Runs the settings window: the navigation, the appearance choices that switch live, the links and
 * the calculation settings. It holds the settings store and the live appearance switch, which the
 * Connectors part of the class also uses. It builds nine navigation items in three groups and
 * starts on the first. Each appearance command writes the store, applies the choice live and saves
 * at once, so no separate save step is needed. Calculation values pass straight through to
 * SettingsViewModel, and links open through OpenUri, which the window sets.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Resources;
using Meldero.Desktop.Settings;

namespace Meldero.Desktop.ViewModels.Settings;

/// <summary>The settings window: its navigation, the appearance choices that switch live, the
/// links, and the <see cref="SettingsViewModel"/> the panes edit.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class SettingsWindowViewModel : ObservableObject
{
    private readonly ISettingsStore _store;
    private readonly ILiveAppearanceSwitch _appearance;

    public SettingsWindowViewModel(SettingsViewModel settings, ISettingsStore store, ILiveAppearanceSwitch appearance)
    {
        Settings = settings;
        _store = store;
        _appearance = appearance;
        AccentSwatches = AccentPalette.Swatches(store.Settings.Accent);
        // The backing fields are set directly, so OnKeyFeedbackChanged does not run and nothing is
        // saved during construction.
        _buttonShape = store.Settings.ButtonShape;
        _keyFeedback = store.Settings.KeyFeedback;
        SettingsWindowSettings = new PrivacySettingsViewModel(store);
        // Each group label is localised once and shared by its items.
        string general = Loc.Get("settings.nav.group.general"), data = Loc.Get("settings.nav.group.data"),
            app = Loc.Get("settings.nav.group.app");
        NavItems =
        [
            new(SettingsPane.Appearance, Loc.Get("settings.nav.appearance"), general),
            new(SettingsPane.Language, Loc.Get("settings.nav.language"), general),
            new(SettingsPane.Calculation, Loc.Get("settings.nav.calculation"), general),
            new(SettingsPane.System, Loc.Get("settings.nav.system"), general),
            new(SettingsPane.Connectors, Loc.Get("settings.nav.connectors"), data),
            new(SettingsPane.TapeProfiles, Loc.Get("settings.nav.tapeProfiles"), data),
            new(SettingsPane.Sync, Loc.Get("settings.nav.sync"), data),
            new(SettingsPane.Privacy, Loc.Get("settings.nav.privacy"), app),
            new(SettingsPane.About, Loc.Get("settings.nav.about"), app),
        ];
        // Assigned to the field, so selecting the first item (Appearance) raises no change
        // notification while the window is built.
        _selectedNavItem = NavItems[0];
    }

    public SettingsViewModel Settings { get; }

    public IReadOnlyList<SettingsNavItem> NavItems { get; }

    [ObservableProperty]
    private SettingsNavItem _selectedNavItem;

    public IReadOnlyList<AccentSwatch> AccentSwatches { get; }

    [RelayCommand]
    private void ApplyAccent(int index)
    {
        // The index is clamped before it reaches the swatches, the store and the switch, so an
        // out-of-range index cannot be stored.
        index = AccentPalette.Clamp(index);
        // Exactly one swatch stays selected: the one whose index equals the clamped value.
        foreach (var swatch in AccentSwatches)
            swatch.IsSelected = swatch.Index == index;
        _store.Settings.Accent = index;
        _appearance.SwapAccent(index);
        _store.Save();
    }

    [ObservableProperty]
    private ButtonShape _buttonShape;

    [RelayCommand]
    private void ApplyButtonShape(ButtonShape shape)
    {
        // Setting the property updates the bound view; the store and the live switch follow, then
        // the settings are saved.
        ButtonShape = shape;
        _store.Settings.ButtonShape = shape;
        _appearance.SetButtonShape(shape);
        _store.Save();
    }

    [ObservableProperty]
    private bool _keyFeedback;

    /// <summary>
    /// The generated hook runs on each change after construction, so every toggle is saved at once.
    /// </summary>
    partial void OnKeyFeedbackChanged(bool value)
    {
        _store.Settings.KeyFeedback = value;
        _store.Save();
    }

    // The Calculation pane's precision, input and shown-modes rows, kept by Settings.

    public IReadOnlyList<int> PrecisionOptions => Settings.PrecisionOptions;

    /// <summary>
    /// The value lives only in Settings; this property just reads and writes it for the Calculation
    /// pane's bindings.
    /// </summary>
    public int SimplePrecision { get => Settings.SimplePrecision; set => Settings.SimplePrecision = value; }

    public int SchoolPrecision { get => Settings.SchoolPrecision; set => Settings.SchoolPrecision = value; }

    public int EngineerPrecision { get => Settings.EngineerPrecision; set => Settings.EngineerPrecision = value; }

    public bool PasteAsExpression { get => Settings.PasteAsExpression; set => Settings.PasteAsExpression = value; }

    public bool UserFriendlyArithmetics { get => Settings.UserFriendlyArithmetics; set => Settings.UserFriendlyArithmetics = value; }

    public bool GridCommitOnCellChange { get => Settings.GridCommitOnCellChange; set => Settings.GridCommitOnCellChange = value; }

    /// <summary>
    /// The same collection instance as Settings.ModesShown, so changes made here show there as
    /// well.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ModeVisibilityRow> ModesShown => Settings.ModesShown;

    /// <summary>The Privacy and Accessibility pane's settings.</summary>
    public PrivacySettingsViewModel SettingsWindowSettings { get; }

    /// <summary>Opens a link in the browser; the window sets it to its launcher.</summary>
    public Func<Uri, Task>? OpenUri { get; set; }

    [RelayCommand]
    private Task OpenWebsite() => Open("https://app.example");

    [RelayCommand]
    private Task OpenUserManual() => Open("https://app.example/manual");

    [RelayCommand]
    private Task OpenPrivacyPolicy() => Open("https://vendor.example/legal/privacy");

    /// <summary>
    /// When OpenUri is unset, nothing opens and a completed task is returned.
    /// </summary>
    private Task Open(string uri) => OpenUri?.Invoke(new Uri(uri)) ?? Task.CompletedTask;
}
