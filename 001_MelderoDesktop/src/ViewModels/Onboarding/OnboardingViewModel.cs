/*
 * Drives a three-step first-run wizard over the settings store: theme and accent, then which modes
 * show as tabs, then a summary. Theme and accent picks go straight to the live appearance switch
 * so the window previews them, but they reach the stored settings only in Finish; Skip instead
 * pushes the stored theme and accent back to the switch. Both paths end in Complete, which saves
 * the store and raises Completed. The step index drives the titles, the visible panel and the
 * progress dots through change notifications.
 */
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Settings;
using Meldero.Desktop.ViewModels.Settings;

namespace Meldero.Desktop.ViewModels.Onboarding;

/// <summary>
/// First-run onboarding: theme and accent (switched live so the preview shows them), the modes
/// shown as tabs, and a summary. Finishing saves the picks; skipping keeps the defaults. Either
/// way the settings file is written, so the next start shows no onboarding.
/// </summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class OnboardingViewModel : ObservableObject
{
    /// <summary>
    /// Sizes the dot list and the step label; Next finishes on the last step instead of advancing,
    /// so Step stays below this count.
    /// </summary>
    private const int StepCount = 3;
    private readonly ISettingsStore _store;
    private readonly ILiveAppearanceSwitch _appearance;

    public OnboardingViewModel(ISettingsStore store, ILiveAppearanceSwitch appearance)
    {
        _store = store;
        _appearance = appearance;
        // The backing fields are set directly, so no change notification or live switch runs while
        // the wizard is built.
        _theme = store.Settings.Theme;
        _accent = AccentPalette.Clamp(store.Settings.Accent);
        AccentSwatches = AccentPalette.Swatches(_accent);
        var visible = ModeCatalog.VisibleModes(store.Settings.EnabledModes);
        // A mode starts chosen when the stored EnabledModes make it visible.
        Modes = ModeCatalog.Entries.Select(e => new OnboardingModeChoice(e) { IsChosen = visible.Contains(e.Mode) }).ToList();
        Dots = Enumerable.Range(0, StepCount).Select(_ => new OnboardingStepDot()).ToList();
        UpdateDots();
    }

    /// <summary>Raised once, after Finish or Skip saved the settings.</summary>
    public event EventHandler? Completed;

    /// <summary>
    /// Checked only by Skip, so skipping after a finish neither reverts the appearance nor saves
    /// again.
    /// </summary>
    public bool IsCompleted { get; private set; }

    // Steps

    public IReadOnlyList<OnboardingStepDot> Dots { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StepNumber), nameof(Title), nameof(Body), nameof(IsThemeStep), nameof(IsModesStep),
        nameof(IsSummaryStep), nameof(CanGoBack), nameof(NextLabel))]
    private int _step;

    public string StepNumber => Loc.Get("onboarding.step", Step + 1, StepCount);

    /// <summary>
    /// Keys are built from the 1-based step: step 0 reads "onboarding.step1.title".
    /// </summary>
    public string Title => Loc.Get($"onboarding.step{Step + 1}.title");

    public string Body => Loc.Get($"onboarding.step{Step + 1}.body");

    public bool IsThemeStep => Step == 0;

    public bool IsModesStep => Step == 1;

    public bool IsSummaryStep => Step == StepCount - 1;

    public bool CanGoBack => Step > 0;

    public string NextLabel => Loc.Get(IsSummaryStep ? "onboarding.finish" : "onboarding.next");

    partial void OnStepChanged(int value) => UpdateDots();

    private void UpdateDots()
    {
        for (var i = 0; i < Dots.Count; i++)
            Dots[i].State = i < Step ? OnboardingDotState.Done : i == Step ? OnboardingDotState.On : OnboardingDotState.Ahead;
    }

    [RelayCommand]
    private void Next()
    {
        if (IsSummaryStep)
        {
            Finish();
            return;
        }
        Step++;
        // The summary text is refreshed on each advance, so it is current when the summary step
        // shows.
        OnPropertyChanged(nameof(SummaryModes));
    }

    [RelayCommand]
    private void Back()
    {
        if (Step > 0)
            Step--;
    }

    // Theme and accent

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SummaryTheme))]
    private string _theme;

    [RelayCommand]
    private void ApplyTheme(string theme)
    {
        Theme = theme;
        // Only previewed here; the store's theme changes in Finish.
        _appearance.SetTheme(theme);
    }

    public IReadOnlyList<AccentSwatch> AccentSwatches { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SummaryAccent))]
    private int _accent;

    [RelayCommand]
    private void ApplyAccent(int index)
    {
        // Clamped first, because SummaryAccent indexes the accent list with this value.
        Accent = AccentPalette.Clamp(index);
        foreach (var swatch in AccentSwatches)
            swatch.IsSelected = swatch.Index == Accent;
        _appearance.SwapAccent(Accent);
    }

    // Modes

    public IReadOnlyList<OnboardingModeChoice> Modes { get; }

    /// <summary>Turns a mode on or off; the last chosen mode stays on.</summary>
    [RelayCommand]
    private void ToggleMode(OnboardingModeChoice choice)
    {
        // Turning off the only chosen mode is refused; turning a mode on is always allowed.
        if (choice.IsChosen && Modes.Count(m => m.IsChosen) == 1)
            return;
        choice.IsChosen = !choice.IsChosen;
        OnPropertyChanged(nameof(SummaryModes));
    }

    // Summary

    public string SummaryTheme => Loc.Get(Theme switch
    {
        "light" => "settings.appearance.theme.light",
        "dark" => "settings.appearance.theme.dark",
        _ => "settings.appearance.theme.followSystem",
    });

    public string SummaryAccent => AccentPalette.Accents[Accent].Name;

    public string SummaryModes => string.Join(", ", Modes.Where(m => m.IsChosen).Select(m => m.Title));

    // Finish and skip

    private void Finish()
    {
        // The store's settings object is changed in place and then written by Complete.
        var settings = _store.Settings;
        settings.Theme = Theme;
        settings.Accent = Accent;
        settings.EnabledModes = Modes.Where(m => m.IsChosen).Select(m => m.Id).ToList();
        Complete();
    }

    /// <summary>Keeps the defaults: what was switched live is switched back.</summary>
    [RelayCommand]
    private void Skip()
    {
        if (IsCompleted)
            return;
        // Puts back the stored theme and accent that the live previews may have replaced.
        _appearance.SetTheme(_store.Settings.Theme);
        _appearance.SwapAccent(_store.Settings.Accent);
        Complete();
    }

    private void Complete()
    {
        // Marked completed before saving and before the event is raised.
        IsCompleted = true;
        _store.Save();
        Completed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>One progress dot of the onboarding.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class OnboardingStepDot : ObservableObject
{
    [ObservableProperty]
    private OnboardingDotState _state;
}

/// <summary>One mode of the mode picker.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class OnboardingModeChoice(ModeCatalog.ModeEntry entry) : ObservableObject
{
    public CalculatorMode Mode => entry.Mode;

    public string Id => entry.Id;

    public string Title => entry.Title;

    public string Description => entry.Description;

    public string Glyph => entry.Glyph;

    [ObservableProperty]
    private bool _isChosen;
}

/// <summary>The dot classes: "on" for the current step, "done" for the steps behind it.</summary>
public static class OnboardingConverters
{
    /// <summary>
    /// Turn a dot's state into the flags the view binds its "on" and "done" classes to.
    /// </summary>
    public static FuncValueConverter<OnboardingDotState, bool> DotIsOn { get; } = new(s => s == OnboardingDotState.On);

    public static FuncValueConverter<OnboardingDotState, bool> DotIsDone { get; } = new(s => s == OnboardingDotState.Done);
}
