using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Library;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Language.Church;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// Programming's library surface: the browser, the source manager and the dialog host, over the
/// program's one <see cref="ILibraryService"/>.
/// </summary>
public sealed partial class LibraryViewModel : ObservableObject
{
    private readonly Action<CatenaSequenceFile>? _openInEditor;
    private readonly Church _church = new();

    public LibraryViewModel(ILibraryService service, Action<CatenaSequenceFile>? openInEditor = null)
    {
        Service = service;
        _openInEditor = openInEditor;
        Dialogs = new LibraryDialogsViewModel();
        Browser = new LibraryBrowseViewModel(this);
        SourceManager = new LibrarySourceManagerViewModel(this);
        Loaded = LoadAsync();
    }

    public ILibraryService Service { get; }
    public LibraryDialogsViewModel Dialogs { get; }
    public LibraryBrowseViewModel Browser { get; }
    public LibrarySourceManagerViewModel SourceManager { get; }

    /// <summary>The start's refresh of the sources that are due.</summary>
    public Task Loaded { get; }

    private async Task LoadAsync()
    {
        await Service.RefreshAllAsync(CancellationToken.None);
        Reload();
    }

    /// <summary>Shows what the service holds now in the browser and the source manager.</summary>
    public void Reload()
    {
        Browser.Reload();
        SourceManager.Reload();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBrowserOpen))]
    private bool _isSourceManagerOpen;

    public bool IsBrowserOpen => !IsSourceManagerOpen;

    [RelayCommand]
    private void CloseSourceManager()
    {
        IsSourceManagerOpen = false;
        Browser.Reload();
    }

    /// <summary>Opens the Save to Library dialog for a program.</summary>
    public LibrarySaveDialogViewModel OpenSave(CatenaSequenceFile file)
    {
        var dialog = new LibrarySaveDialogViewModel(Service, file);
        dialog.Saved += (_, _) => Reload();
        return Dialogs.Show(dialog);
    }

    public void OpenInEditor(CatenaSequenceFile file) => _openInEditor?.Invoke(file);

    /// <summary>A library program as Church text.</summary>
    public string Render(CatenaSequenceFile file) => _church.RenderCatena(file);
}
