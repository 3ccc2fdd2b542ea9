using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>The base of a School tool surface: it always reports its <see cref="SchoolSurfaceKind"/>.</summary>
public abstract class SchoolToolViewModel : ObservableObject
{
    protected SchoolToolViewModel(SchoolSurfaceKind kind)
    {
        Kind = kind;
    }

    public SchoolSurfaceKind Kind { get; }
}
