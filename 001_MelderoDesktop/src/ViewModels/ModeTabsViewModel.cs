/*
 * ModeCatalog gives each calculator mode a string id, an English title and description that are
 * translated on each read, and glyph path data. It also turns persisted enabled ids and a default
 * id into a visible mode set and a start mode; ResolveInitialMode takes a set like the one
 * VisibleModes returns. ModeTabsViewModel builds one ModeTab per mode, hides tabs outside the
 * visible set, and selects the initial mode while it is being constructed. On each selection it
 * marks the active tab, asks the view factory for a view, passes that view to the active-view
 * callback and tells the free timer whether the mode is a paid tier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Licensing;

namespace Meldero.Desktop.ViewModels;

public static class ModeCatalog
{
    /// <summary>
    /// Title and Description call Tr on every read, so the English text stays the lookup key and a
    /// language change shows up on the next read.
    /// </summary>
    public sealed record ModeEntry(CalculatorMode Mode, string Id, string EnglishTitle, string EnglishDescription, string Glyph)
    {
        public string Title => Localisation.StringTranslate.Tr(EnglishTitle);

        public string Description => Localisation.StringTranslate.Tr(EnglishDescription);
    }

    /// <summary>
    /// The order of the list is the catalog order that the last fallback in ResolveInitialMode
    /// uses. Ids must stay unique ignoring case, or the ToDictionary below throws while the class
    /// is initialising.
    /// </summary>
    public static IReadOnlyList<ModeEntry> Entries { get; } =
    [
        new(CalculatorMode.Simple, "simple", "Simple", "Everyday math, paper tape",
            "M5,3 H19 V21 H5 Z M8,7 H16 M8,11 H8.01 M12,11 H12.01 M16,11 H16.01 M8,15 H8.01 M12,15 H12.01 M16,15 H16.01"),
        new(CalculatorMode.School, "school", "School", "Textbook display, graphing",
            "M3,9 L12,4 L21,9 L12,14 Z M7,11 V16 C7,17 9.2,18 12,18 C14.8,18 17,17 17,16 V11"),
        new(CalculatorMode.Engineer, "engineer", "Engineer", "CAS, matrices, units",
            "M12,9 A3,3 0 1 0 12,15 A3,3 0 1 0 12,9 Z M12,2 V5 M12,19 V22 M2,12 H5 M19,12 H22 M5,5 L7,7 M17,17 L19,19 M19,5 L17,7 M7,17 L5,19"),
        new(CalculatorMode.Financial, "financial", "Financial", "TVM, loans, cash flow",
            "M12,2 V22 M7,6 H14 A3,3 0 0 1 14,12 H7 M7,12 H15"),
        new(CalculatorMode.Programming, "programming", "Programming", "Record and run sequences",
            "M8,6 L3,12 L8,18 M16,6 L21,12 L16,18"),
        new(CalculatorMode.ProgrammingPlus, "programming-plus", "Programming+", "AI-assisted sequences",
            "M12,3 L13.8,8.2 L19,10 L13.8,11.8 L12,17 L10.2,11.8 L5,10 L10.2,8.2 Z"),
    ];

    /// <summary>Modes the user sees by default.</summary>
    public static IReadOnlyList<CalculatorMode> DefaultEnabled { get; } =
    [
        CalculatorMode.Simple, CalculatorMode.School, CalculatorMode.Engineer,
        CalculatorMode.Financial, CalculatorMode.Programming
    ];

    /// <summary>
    /// Lookup ignores case, so "Engineer" and "engineer" both resolve to Engineer.
    /// </summary>
    private static readonly Dictionary<string, CalculatorMode> ModeById =
        Entries.ToDictionary(e => e.Id, e => e.Mode, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// IdFor indexes this map directly and throws KeyNotFoundException for any mode that has no
    /// entry in Entries.
    /// </summary>
    private static readonly Dictionary<CalculatorMode, string> IdByMode =
        Entries.ToDictionary(e => e.Mode, e => e.Id);

    public static IReadOnlySet<CalculatorMode> AllModes { get; } = new HashSet<CalculatorMode>(Entries.Select(e => e.Mode));

    /// <summary>
    /// A null or unknown id yields null instead of throwing, which lets callers treat stale
    /// persisted ids as absent.
    /// </summary>
    public static CalculatorMode? ModeForId(string? id)
        => id is not null && ModeById.TryGetValue(id, out var mode) ? mode : null;

    public static string IdFor(CalculatorMode mode) => IdByMode[mode];

    /// <summary>
    /// Resolves the set of modes to show from the persisted enabled ids.
    /// An empty selection shows all modes; unknown-only selections fall back to Simple so the app can never be mode-less.
    /// </summary>
    public static IReadOnlySet<CalculatorMode> VisibleModes(IReadOnlyCollection<string> enabledIds)
    {
        // A null or empty collection means nothing was restricted, so every mode is shown.
        if (enabledIds is null || enabledIds.Count == 0)
            return AllModes;

        var visible = new HashSet<CalculatorMode>();
        // Unknown ids are skipped and duplicates collapse in the set, so ["school", "School",
        // "bogus"] gives {School}.
        foreach (var id in enabledIds)
        {
            var mode = ModeForId(id);
            if (mode is not null) visible.Add(mode.Value);
        }

        // ["bogus"] resolves to no mode, so the result becomes {Simple}.
        if (visible.Count == 0) visible.Add(CalculatorMode.Simple);
        return visible;
    }

    /// <summary>
    /// The mode to boot into: the configured default if it is visible, otherwise the first
    /// visible mode in catalog order (preferring Simple).
    /// </summary>
    public static CalculatorMode ResolveInitialMode(string? defaultModeId, IReadOnlySet<CalculatorMode> visibleModes)
    {
        // With default "financial" and visible {School, Financial}, the result is Financial. With
        // default "programming-plus" and visible {School, Engineer}, Simple is not visible either,
        // so the first visible entry in catalog order, School, is returned.
        var chosen = ModeForId(defaultModeId);
        if (chosen is not null && visibleModes.Contains(chosen.Value))
            return chosen.Value;

        if (visibleModes.Contains(CalculatorMode.Simple))
            return CalculatorMode.Simple;

        // First throws InvalidOperationException if visibleModes holds no catalog mode, for
        // example an empty set.
        return Entries.First(e => visibleModes.Contains(e.Mode)).Mode;
    }
}

[Build.ReactorObfuscation(Exclude = true)]
public sealed partial class ModeTabsViewModel : ObservableObject
{
    /// <summary>
    /// The factory is called again on every SelectMode, so views are not cached here.
    /// </summary>
    private readonly Func<CalculatorMode, object?> _viewFactory;
    private readonly Action<object?> _setActiveView;
    private readonly IFreeTimerService _timer;
    private readonly LicenseVerdict? _verdict;
    private readonly Dictionary<CalculatorMode, ModeTab> _tabsByMode;

    public ModeTabsViewModel(
        Func<CalculatorMode, object?> viewFactory,
        Action<object?> setActiveView,
        IFreeTimerService timer,
        LicenseVerdict? verdict,
        CalculatorMode initialMode = CalculatorMode.Simple,
        IReadOnlySet<CalculatorMode>? visibleModes = null)
    {
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _setActiveView = setActiveView ?? throw new ArgumentNullException(nameof(setActiveView));
        _timer = timer ?? throw new ArgumentNullException(nameof(timer));
        _verdict = verdict;

        // These tab labels are a separate English list from ModeCatalog.Entries. The last tab uses
        // a short label and a longer automation name.
        Tabs = new System.Collections.ObjectModel.ObservableCollection<ModeTab>
        {
            new(CalculatorMode.Simple, "Simple"),
            new(CalculatorMode.School, "School"),
            new(CalculatorMode.Engineer, "Engineer"),
            new(CalculatorMode.Financial, "Financial"),
            new(CalculatorMode.Programming, "Programming"),
            new(CalculatorMode.ProgrammingPlus, "PRG+", "Programming plus"),
        };

        _tabsByMode = Tabs.ToDictionary(t => t.Mode, t => t);

        // A null set leaves every tab visible.
        var visible = visibleModes ?? ModeCatalog.AllModes;
        foreach (var tab in Tabs)
            tab.IsVisible = visible.Contains(tab.Mode);

        // Because selection runs here, the view factory, the view callback and the timer are all
        // invoked during construction.
        SelectMode(initialMode);
    }

    public System.Collections.ObjectModel.ObservableCollection<ModeTab> Tabs { get; }

    [ObservableProperty]
    private CalculatorMode _activeMode = CalculatorMode.Simple;

    [RelayCommand]
    public void SelectMode(CalculatorMode mode)
    {
        // ActiveMode is updated before the tabs' IsActive flags, so its change notification fires
        // while the old tab is still marked active.
        this.ActiveMode = mode;
        foreach (var tab in Tabs)
            tab.IsActive = tab.Mode == mode;

        var view = _viewFactory(mode);
        _setActiveView(view);

        // The timer is notified on every call, including reselecting the mode that is already
        // active.
        _timer.OnActiveModeChanged(CalculatorModeTiers.IsPaidTier(mode), _verdict);
    }
}

[Build.ReactorObfuscation(Exclude = true)]
public sealed partial class ModeTab : Localisation.LocalizedObservableObject
{
    private readonly string _englishLabel;
    private readonly string _englishAutomationName;

    public ModeTab(CalculatorMode mode, string englishLabel, string? englishAutomationName = null)
    {
        Mode = mode;
        _englishLabel = englishLabel;
        // With no automation name given, screen readers get the same text as the visible label.
        _englishAutomationName = englishAutomationName ?? englishLabel;
    }

    public CalculatorMode Mode { get; }

    public string Label => Localisation.StringTranslate.Tr(_englishLabel);

    public string AutomationName => Localisation.StringTranslate.Tr(_englishAutomationName);

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isVisible = true;
}
