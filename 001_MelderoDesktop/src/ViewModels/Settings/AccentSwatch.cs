using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.Settings;

/// <summary>One swatch in the accent picker.</summary>
[Meldero.Build.ReactorObfuscationAttribute(Exclude = true)]
public sealed partial class AccentSwatch : ObservableObject
{
    /// <summary>Initialises with the accent <paramref name="index"/>, display <paramref name="name"/>, and fill colour.</summary>
    public AccentSwatch(int index, string name, Color color)
    {
        // The index is stored as given and is never checked against the accent list.
        Index = index;
        Name = name;
        // The brush opacity is fixed at 1, so any transparency comes only from the colour's own
        // alpha channel.
        Fill = new SolidColorBrush(color, 1);
    }

    /// <summary>Accent index.</summary>
    public int Index { get; }

    /// <summary>Display label.</summary>
    public string Name { get; }

    /// <summary>Swatch fill brush.</summary>
    public SolidColorBrush Fill { get; }

    /// <summary>True when this swatch is the active accent.</summary>
    [ObservableProperty]
    private bool _isSelected;
}
