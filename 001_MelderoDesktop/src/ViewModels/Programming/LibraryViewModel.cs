using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Library;
using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// Programming's library surface: the browser, the source manager and the dialog host, over the
/// program's one <see cref="ILibraryService"/>.
/// </summary>
public sealed partial class LibraryViewModel : ObservableObject
{
    public LibraryViewModel(ILibraryService service, Action<CatenaSequenceFile>? openInEditor = null)
    {
        Service = service;
        Dialogs = new LibraryDialogsViewModel();
        Loaded = service.RefreshAllAsync(CancellationToken.None);
    }

    public ILibraryService Service { get; }
    public LibraryDialogsViewModel Dialogs { get; }

    /// <summary>The start's refresh of the sources that are due.</summary>
    public Task Loaded { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBrowserOpen))]
    private bool _isSourceManagerOpen;

    public bool IsBrowserOpen => !IsSourceManagerOpen;

    /// <summary>Opens the Save to Library dialog for a program.</summary>
    public LibrarySaveDialogViewModel OpenSave(CatenaSequenceFile file)
        => Dialogs.Show(new LibrarySaveDialogViewModel(Service, file));
}
