using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.Programming;

// The save dialog's category and tag options, as LibrarySaveDialogViewModel.FlagVariant.cs declares them (that
// file is out of the build: its dialog class is a rival of LibrarySaveDialogViewModel.cs); the
// two-argument constructor is the one the dialog calls.

public sealed partial class SaveCategoryOption(
    string hueClass,
    string display,
    Color swatch,
    string? suggestion,
    bool selected) : ObservableObject
{
    /// <summary>The save dialog's tiles: a label and its hue class.</summary>
    public SaveCategoryOption(string display, string hueClass)
        : this(hueClass, display, Colors.Transparent, null, false)
    {
    }

    public string HueClass { get; } = hueClass;

    public string Display { get; } = display;

    public Color Swatch { get; } = swatch;

    public string? Suggestion { get; } = suggestion;

    [ObservableProperty]
    private bool _selected = selected;

    public bool IsFinance => string.Equals(HueClass, "finance", StringComparison.OrdinalIgnoreCase);

    public bool IsGeometry => string.Equals(HueClass, "geometry", StringComparison.OrdinalIgnoreCase);

    public bool IsStats => string.Equals(HueClass, "stats", StringComparison.OrdinalIgnoreCase);

    public bool IsConvert => string.Equals(HueClass, "convert", StringComparison.OrdinalIgnoreCase);

    public bool IsEng => string.Equals(HueClass, "eng", StringComparison.OrdinalIgnoreCase);
}

public sealed partial class SaveTagOption(string tag, bool selected) : ObservableObject
{
    public string Tag { get; } = tag;

    [ObservableProperty]
    private bool _selected = selected;
}
