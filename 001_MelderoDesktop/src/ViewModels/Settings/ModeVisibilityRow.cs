using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.ViewModels.Settings;

/// <summary>One row of the school mode-visibility list. <see cref="IsShown"/> reports user toggles through <see cref="OnToggled"/>.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class ModeVisibilityRow : LocalizedObservableObject
{
    /// <summary>
    /// This is raised only inside RestoreShown, so a restore made in code never reaches OnToggled.
    /// </summary>
    private bool _suppressCallback;

    /// <summary>
    /// The English text is kept and passed through Tr on every read, so Title and Description
    /// follow the current language.
    /// </summary>
    private readonly string _englishTitle;
    private readonly string _englishDescription;

    /// <summary>Initialises a row for <paramref name="mode"/> with its <paramref name="englishTitle"/> and <paramref name="englishDescription"/>; fires <see cref="OnToggled"/> on a user toggle.</summary>
    public ModeVisibilityRow(CalculatorMode mode, string englishTitle, string englishDescription)
    {
        Mode = mode;
        _englishTitle = englishTitle;
        _englishDescription = englishDescription;
    }

    /// <summary>The mode this row controls.</summary>
    public CalculatorMode Mode { get; }

    /// <summary>Localised display title, re-resolved on a language change.</summary>
    public string Title => StringTranslate.Tr(_englishTitle);

    /// <summary>Localised one-line description, re-resolved on a language change.</summary>
    public string Description => StringTranslate.Tr(_englishDescription);

    /// <summary>True while the mode is shown in the tab strip.</summary>
    [ObservableProperty]
    private bool _isShown;

    /// <summary>Callback fired when the user toggles <see cref="IsShown"/>.</summary>
    public Action<ModeVisibilityRow>? OnToggled { get; set; }

    /// <summary>Sets <see cref="IsShown"/> without firing <see cref="OnToggled"/>.</summary>
    public void RestoreShown()
    {
        // The flag must be set before the assignment because the generated setter calls
        // OnIsShownChanged synchronously. If IsShown is already true, nothing fires and the flag
        // is simply cleared.
        _suppressCallback = true;
        IsShown = true;
        _suppressCallback = false;
    }

    partial void OnIsShownChanged(bool value)
    {
        // The generated hook runs only on a real change, so assigning the same value never fires
        // the callback.
        if (_suppressCallback) return;
        OnToggled?.Invoke(this);
    }
}
