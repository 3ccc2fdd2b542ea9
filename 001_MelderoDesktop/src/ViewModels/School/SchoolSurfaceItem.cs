using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>One School surface as the rail and the Home tools grid show it.</summary>
public sealed partial class SchoolSurfaceItem : ObservableObject
{
    public SchoolSurfaceItem(SchoolSurfaceKind kind, string label, string iconData, string description)
    {
        Kind = kind;
        Label = label;
        IconData = iconData;
        Description = description;
    }

    public SchoolSurfaceKind Kind { get; }
    public string Label { get; }

    /// <summary>The <see cref="SchoolIcons"/> path of the same name as <see cref="Kind"/>.</summary>
    public string IconData { get; }

    public string Description { get; }

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isEnabled = true;
}
