namespace Meldero.Desktop.ViewModels.School;

/// <summary>A School surface that this version does not have: its title and a plain note saying so.</summary>
public sealed class SchoolSurfacePlaceholderViewModel : SchoolToolViewModel
{
    public SchoolSurfacePlaceholderViewModel(SchoolSurfaceKind kind, string title, string note)
        : base(kind)
    {
        Title = title;
        Note = note;
    }

    public string Title { get; }
    public string Note { get; }
}
