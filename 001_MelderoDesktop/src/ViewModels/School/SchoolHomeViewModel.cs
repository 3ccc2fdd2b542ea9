using System.Windows.Input;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>Home: the grid of School's tools; a tile opens its surface.</summary>
public sealed class SchoolHomeViewModel : SchoolToolViewModel
{
    public SchoolHomeViewModel(IReadOnlyList<SchoolSurfaceItem> tools, ICommand openCommand)
        : base(SchoolSurfaceKind.Home)
    {
        Tools = tools;
        OpenCommand = openCommand;
    }

    public IReadOnlyList<SchoolSurfaceItem> Tools { get; }

    /// <summary>Takes the <see cref="SchoolSurfaceItem"/> of the tile.</summary>
    public ICommand OpenCommand { get; }
}
