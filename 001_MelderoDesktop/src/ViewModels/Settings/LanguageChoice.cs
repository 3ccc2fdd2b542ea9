using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.Settings;

/// <summary>One language swatch carrying a flag, native name, English name, and availability.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class LanguageChoice : ObservableObject
{
    /// <summary>Initialises a language swatch with its <paramref name="code"/>, <paramref name="flag"/>, native + English names, and availability.</summary>
    public LanguageChoice(string code, string flag, string nativeName, string englishName, bool available)
    {
        // All values are stored as passed, with no null checks, and never change after
        // construction.
        Code = code;
        Flag = flag;
        NativeName = nativeName;
        EnglishName = englishName;
        // An unavailable language still gets a swatch. IsAvailable does not stop IsSelected from
        // being set.
        IsAvailable = available;
    }

    /// <summary>Language code (e.g. "es").</summary>
    public string Code { get; }

    /// <summary>Flag emoji shown on the swatch.</summary>
    public string Flag { get; }

    /// <summary>The language's own script name.</summary>
    public string NativeName { get; }

    /// <summary>English name under the native one.</summary>
    public string EnglishName { get; }

    /// <summary>True for a live language.</summary>
    public bool IsAvailable { get; }

    /// <summary>True when this swatch is the preferred language.</summary>
    [ObservableProperty]
    private bool _isSelected;
}
