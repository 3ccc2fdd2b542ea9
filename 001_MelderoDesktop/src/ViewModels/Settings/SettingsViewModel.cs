/*
 * Each stored setting is copied into an observable field in the constructor, written to the
 * backing fields so no change hook runs while loading. Apply commands and the generated
 * On...Changed hooks write the new value into the store's live SettingsRoot and save at once;
 * number-format edits go through NumberFormatSaved, which also refreshes the previews and raises
 * NumberFormatChanged. Default mode, rounding and display mode reach the store only through
 * ApplyGeneral. Default-calculator switches call the platform registration and then re-read it,
 * with a flag keeping that read-back from calling the platform again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Input;
using Meldero.Desktop.Integration;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Settings;
using Meldero.Desktop.Updater;
using Meldero.Engine.Leibniz.Display;

namespace Meldero.Desktop.ViewModels.Settings;

/// <summary>
/// The settings the panes edit, over the settings store. Theme, language, number format and the
/// per-mode switches take effect and are saved at once; the defaults group waits for
/// <see cref="ApplyGeneralCommand"/>.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsStore _store;
    private readonly ILiveAppearanceSwitch _appearance;
    private readonly IDefaultCalculatorRegistration _registration;
    /// <summary>
    /// True only while ReadDefaultCalculator copies the platform state into the two registration
    /// properties; their change hooks check it so a read-back is not taken for a user toggle.
    /// </summary>
    private bool _reading;

    public SettingsViewModel(ISettingsStore store, ILiveAppearanceSwitch appearance,
        IDefaultCalculatorRegistration registration, UpdatePackageFormat packageFormat = UpdatePackageFormat.Unknown,
        UpdateCapability updateCapability = UpdateCapability.None)
    {
        _store = store;
        _appearance = appearance;
        _registration = registration;
        var s = store.Settings;
        // Backing fields, not properties, are set here, so none of the On...Changed hooks fires
        // and nothing is saved while loading.
        _theme = s.Theme;
        Languages = new[]
        {
            new LanguageChoice("en", "🇬🇧", "English", "English", true),
            new LanguageChoice("de", "🇩🇪", "Deutsch", "German", false),
            new LanguageChoice("fr", "🇫🇷", "Français", "French", false),
            new LanguageChoice("es", "🇪🇸", "Español", "Spanish", false),
            new LanguageChoice("it", "🇮🇹", "Italiano", "Italian", false),
            new LanguageChoice("pl", "🇵🇱", "Polski", "Polish", false),
        };
        // The language whose code matches the stored one is marked; an unknown stored code leaves
        // none marked.
        foreach (var language in Languages)
            language.IsSelected = language.Code == s.Language;
        // Only "," maps to Comma; any other stored separator shows as Point.
        _decimalSeparator = s.NumberFormat.DecimalSeparator == "," ? DecimalSeparatorChoice.Comma : DecimalSeparatorChoice.Point;
        _digitGrouping = s.NumberFormat.Grouping;
        _angleMode = s.AngleMode;
        ModeOptions = ModeCatalog.Entries.Select(e => e.Title).ToList();
        // The stored default-mode id becomes its catalog title; an id the catalog does not know
        // falls back to Simple.
        _defaultMode = ModeCatalog.Entries.First(e => e.Mode == (ModeCatalog.ModeForId(s.DefaultMode) ?? CalculatorMode.Simple)).Title;
        _defaultRoundingMode = s.NumberFormat.RoundingMode;
        _defaultDisplayMode = s.NumberFormat.Mode;
        _simplePrecision = s.NumberFormat.FixDigits;
        _schoolPrecision = s.SchoolPrecision;
        _engineerPrecision = s.EngineerPrecision;
        _pasteAsExpression = s.NumberFormat.PasteAsExpression;
        _userFriendlyArithmetics = s.UserFriendlyArithmetics;
        _gridCommitOnCellChange = s.GridCommitOnCellChange;
        _offlineCurrency = s.OfflineCurrency;
        _updaterAutoCheck = s.UpdaterAutoCheck;
        // Only rows for modes the catalog reports visible for the stored list are restored to
        // shown; every row gets the toggle callback.
        var visible = ModeCatalog.VisibleModes(s.EnabledModes);
        ModesShown = new ObservableCollection<ModeVisibilityRow>(ModeCatalog.Entries.Select(e =>
        {
            var row = new ModeVisibilityRow(e.Mode, e.EnglishTitle, e.EnglishDescription);
            if (visible.Contains(e.Mode))
                row.RestoreShown();
            row.OnToggled = OnModeToggled;
            return row;
        }));
        // Updater settings show only when some update capability exists; the three build flags
        // compare against distinct formats, so at most one is true.
        ShowUpdaterSettings = updateCapability != UpdateCapability.None;
        IsFlatpakUpdateBuild = packageFormat == UpdatePackageFormat.LinuxFlatpak;
        IsAppImageUpdateBuild = packageFormat == UpdatePackageFormat.LinuxAppImage;
        IsMacDmgUpdateBuild = packageFormat == UpdatePackageFormat.MacDmg;
        ReadDefaultCalculator();
    }

    /// <summary>Raised after a change of the number format (decimal mark, grouping, display mode, precision).</summary>
    public event EventHandler? NumberFormatChanged;

    /// <summary>Raised after the set of shown modes changed; the shell shows and hides its tabs.</summary>
    public event EventHandler? ModesShownChanged;

    public SettingsRoot Root => _store.Settings;

    // Appearance

    [ObservableProperty]
    private string _theme;

    [RelayCommand]
    private void ApplyTheme(string theme)
    {
        Theme = theme;
        Root.Theme = theme;
        _appearance.SetTheme(theme);
        _store.Save();
    }

    // Language and number format

    public IReadOnlyList<LanguageChoice> Languages { get; }

    [ObservableProperty]
    private DecimalSeparatorChoice _decimalSeparator;

    [ObservableProperty]
    private DigitGrouping _digitGrouping;

    [ObservableProperty]
    private string _angleMode;

    /// <summary>A sample number in the current number format.</summary>
    public string NumberPreview => new DisplayNumberFormatter(Root.NumberFormat).Format(1234567.89m).Text;

    [RelayCommand]
    private void ApplyDecimalSeparator(DecimalSeparatorChoice choice)
    {
        DecimalSeparator = choice;
        Root.NumberFormat.DecimalSeparator = choice == DecimalSeparatorChoice.Comma ? "," : ".";
        NumberFormatSaved();
    }

    [RelayCommand]
    private void ApplyDigitGrouping(DigitGrouping grouping)
    {
        DigitGrouping = grouping;
        Root.NumberFormat.Grouping = grouping;
        NumberFormatSaved();
    }

    [RelayCommand]
    private void ApplyAngleMode(string angleMode)
    {
        AngleMode = angleMode;
        Root.AngleMode = angleMode;
        _store.Save();
    }

    /// <summary>
    /// NumberPreview and DisplayModeExample are computed from Root.NumberFormat, so they are
    /// re-raised by hand after every format save; RoundingModeExample depends only on the picked
    /// mode and needs no refresh here.
    /// </summary>
    private void NumberFormatSaved()
    {
        _store.Save();
        OnPropertyChanged(nameof(NumberPreview));
        OnPropertyChanged(nameof(DisplayModeExample));
        NumberFormatChanged?.Invoke(this, EventArgs.Empty);
    }

    // Calculation defaults (applied with ApplyGeneral)

    public IReadOnlyList<string> ModeOptions { get; }

    /// <summary>
    /// Holds the catalog title shown in the picker, not the stored id; ApplyGeneral maps it back.
    /// </summary>
    [ObservableProperty]
    private string _defaultMode;

    public IReadOnlyList<RoundingMode> RoundingModeOptions { get; } = Enum.GetValues<RoundingMode>();

    /// <summary>
    /// Picking a rounding mode refreshes only the example; Root changes on ApplyGeneral.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoundingModeExample))]
    private RoundingMode _defaultRoundingMode;

    /// <summary>How the picked rounding treats 2.45 and −2.45 at one decimal.</summary>
    public string RoundingModeExample
    {
        get
        {
            // Fixed mode with one decimal, a point as decimal mark and comma grouping by three:
            // 2.45 is a halfway case at one decimal, so the two outputs show how the picked mode
            // breaks ties on each sign.
            var config = new NumberFormatConfig(Engine.Leibniz.Display.DisplayMode.Fix, 1, DefaultRoundingMode, '.', ',', 3, false);
            return $"2.45 → {NumberFormatter.Format(2.45m, config)}   −2.45 → {NumberFormatter.Format(-2.45m, config)}";
        }
    }

    public IReadOnlyList<DisplayNumberMode> DisplayModeOptions { get; } = Enum.GetValues<DisplayNumberMode>();

    /// <summary>
    /// A picked display mode is previewed at once through DisplayModeExample, which combines it
    /// with the stored digits, decimal mark and grouping, but reaches the store only on
    /// ApplyGeneral.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayModeExample))]
    private DisplayNumberMode _defaultDisplayMode;

    /// <summary>One third in the picked display mode with the current format.</summary>
    public string DisplayModeExample => new DisplayNumberFormatter(new DisplayFormatSettings
    {
        Mode = DefaultDisplayMode,
        FixDigits = Root.NumberFormat.FixDigits,
        DecimalSeparator = Root.NumberFormat.DecimalSeparator,
        Grouping = Root.NumberFormat.Grouping,
    }).Format(1m / 3m).Text;

    [RelayCommand]
    private void ApplyGeneral()
    {
        // The picked title is looked up again in the catalog; a title with no entry stores
        // Simple's id.
        Root.DefaultMode = ModeCatalog.IdFor(ModeCatalog.Entries.FirstOrDefault(e => e.Title == DefaultMode)?.Mode ?? CalculatorMode.Simple);
        Root.NumberFormat.RoundingMode = DefaultRoundingMode;
        Root.NumberFormat.Mode = DefaultDisplayMode;
        // Goes through NumberFormatSaved because rounding and display mode live in the number
        // format.
        NumberFormatSaved();
    }

    // Precision and input

    public IReadOnlyList<int> PrecisionOptions { get; } = [0, 1, 2, 3, 4, 5, 6, 8, 10, 12];

    [ObservableProperty]
    private int _simplePrecision;

    [ObservableProperty]
    private int _schoolPrecision;

    [ObservableProperty]
    private int _engineerPrecision;

    [ObservableProperty]
    private bool _pasteAsExpression;

    [ObservableProperty]
    private bool _userFriendlyArithmetics;

    [ObservableProperty]
    private bool _gridCommitOnCellChange;

    /// <summary>
    /// Simple precision is the number format's fixed digits, so it raises NumberFormatChanged;
    /// School and Engineer precision are separate settings and are only saved.
    /// </summary>
    partial void OnSimplePrecisionChanged(int value)
    {
        Root.NumberFormat.FixDigits = value;
        NumberFormatSaved();
    }

    partial void OnSchoolPrecisionChanged(int value) => Save(() => Root.SchoolPrecision = value);

    partial void OnEngineerPrecisionChanged(int value) => Save(() => Root.EngineerPrecision = value);

    /// <summary>
    /// Paste-as-expression is part of the number format too, so it takes the same save path.
    /// </summary>
    partial void OnPasteAsExpressionChanged(bool value)
    {
        Root.NumberFormat.PasteAsExpression = value;
        NumberFormatSaved();
    }

    partial void OnUserFriendlyArithmeticsChanged(bool value) => Save(() => Root.UserFriendlyArithmetics = value);

    partial void OnGridCommitOnCellChangeChanged(bool value) => Save(() => Root.GridCommitOnCellChange = value);

    private void Save(Action change)
    {
        change();
        _store.Save();
    }

    // Modes shown

    public ObservableCollection<ModeVisibilityRow> ModesShown { get; }

    private void OnModeToggled(ModeVisibilityRow row)
    {
        // At least one mode stays shown: an empty list would mean "all".
        if (!ModesShown.Any(r => r.IsShown))
        {
            // The toggle that would hide the last shown mode is undone and nothing is saved.
            row.RestoreShown();
            return;
        }
        // Stored as the ids of the shown rows, in catalog order.
        Root.EnabledModes = ModesShown.Where(r => r.IsShown).Select(r => ModeCatalog.IdFor(r.Mode)).ToList();
        _store.Save();
        ModesShownChanged?.Invoke(this, EventArgs.Empty);
    }

    // System: default calculator

    public bool DefaultCalculatorSupported => _registration.IsSupported;

    [ObservableProperty]
    private bool _defaultCalculatorRegistered;

    [ObservableProperty]
    private bool _defaultCalculatorFastMode;

    /// <summary>The status line: what the platform reports, a failure, or why it is unsupported.</summary>
    [ObservableProperty]
    private string? _defaultCalculatorStatus;

    partial void OnDefaultCalculatorRegisteredChanged(bool value)
    {
        // A user toggle registers with the current fast-mode choice or unregisters; skipped while
        // the value is being read back from the platform.
        if (!_reading)
            ChangeRegistration(() => { if (value) _registration.Register(DefaultCalculatorFastMode); else _registration.Unregister(); });
    }

    partial void OnDefaultCalculatorFastModeChanged(bool value)
    {
        // Fast mode re-registers only when already registered; otherwise the choice is kept for
        // the next registration.
        if (!_reading && DefaultCalculatorRegistered)
            ChangeRegistration(() => _registration.Register(value));
    }

    private void ChangeRegistration(Action change)
    {
        try
        {
            // The platform is read again after every attempt, so the switches show what it
            // actually holds rather than what was asked for.
            change();
            ReadDefaultCalculator();
        }
        catch (InvalidOperationException e)
        {
            // The read-back sets the status line first and the exception message then replaces it;
            // exceptions of other types are not caught here.
            ReadDefaultCalculator();
            DefaultCalculatorStatus = e.Message;
        }
    }

    /// <summary>Asks the platform again and shows what it holds.</summary>
    public void ReadDefaultCalculator()
    {
        var status = _registration.Read();
        _reading = true;
        // Registered covers the normal and fast states; fast mode is copied only then, so when not
        // registered the last fast-mode choice stays.
        DefaultCalculatorRegistered = status.State is DefaultCalculatorState.RegisteredNormal or DefaultCalculatorState.RegisteredFast;
        if (DefaultCalculatorRegistered)
            DefaultCalculatorFastMode = status.State == DefaultCalculatorState.RegisteredFast;
        _reading = false;
        // Unsupported shows the registration's own reason, another owner is named in the text, and
        // any state not listed reads as not registered.
        DefaultCalculatorStatus = status.State switch
        {
            DefaultCalculatorState.Unsupported => _registration.UnsupportedReason,
            DefaultCalculatorState.RegisteredNormal => Loc.Get("settings.system.defaultCalculator.registered"),
            DefaultCalculatorState.RegisteredFast => Loc.Get("settings.system.defaultCalculator.registeredFast"),
            DefaultCalculatorState.RegisteredOther => Loc.Get("settings.system.defaultCalculator.other", status.Owner),
            _ => Loc.Get("settings.system.defaultCalculator.notRegistered"),
        };
    }

    // Tape profiles: the default profile of the tape's profile store, which the program hands on.

    public ITapeProfilesStore? TapeProfiles { get; set; }

    /// <summary>
    /// Asked of the store on every read; with no store or no default profile the summary, badge and
    /// name are empty and HasDefaultProfile is false.
    /// </summary>
    private TapeProfile? DefaultProfile => TapeProfiles?.GetDefault();

    public bool HasDefaultProfile => DefaultProfile is not null;

    public string DefaultProfileSummary => DefaultProfile is { } p ? Tape.TapeCurrencyViewModel.SummaryFor(p) : string.Empty;

    public string DefaultProfileBadge => DefaultProfile is { } p ? Tape.TapeCurrencyViewModel.BadgeFor(p) : string.Empty;

    public string DefaultProfileName => DefaultProfile?.Name ?? string.Empty;

    [ObservableProperty]
    private bool _offlineCurrency;

    /// <summary>
    /// Offline currency, like the updater auto-check below, is written to Root and saved as soon as
    /// it changes.
    /// </summary>
    partial void OnOfflineCurrencyChanged(bool value) => Save(() => Root.OfflineCurrency = value);

    // Updates

    public bool ShowUpdaterSettings { get; }

    public bool IsFlatpakUpdateBuild { get; }

    public bool IsAppImageUpdateBuild { get; }

    public bool IsMacDmgUpdateBuild { get; }

    [ObservableProperty]
    private bool _updaterAutoCheck;

    partial void OnUpdaterAutoCheckChanged(bool value) => Save(() => Root.UpdaterAutoCheck = value);
}
