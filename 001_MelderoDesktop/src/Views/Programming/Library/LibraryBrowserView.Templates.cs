using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Meldero.Desktop.Library;
using Meldero.Desktop.ViewModels.Programming;

namespace Meldero.Desktop.Views.Programming.Library;

public partial class LibraryBrowserView
{
    /// <summary>
    /// The layouts' templates come from the builders: dense rows (BuildLibraryBrowser), cards in a
    /// three-column grid (BuildViewTree, BuildGrid), the two-pane list (BuildRowTemplate), the
    /// sources (BuildView), the tag-filter chips (BuildFilterChip) and the conflict options
    /// (BuildLibraryItem). The view also answers the browser's file requests with the host's pickers.
    /// </summary>
    private void UseTemplates()
    {
        var root = new RootProvider(this);
        Control Build(Func<IServiceProvider, object> builder) => (Control)builder(root);
        DenseList.ItemTemplate = new FuncDataTemplate<object>((_, _) => Build(LibraryBrowserViewBuilder.BuildLibraryBrowser));
        CardsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => Build(LibraryBrowserViewBuilder.BuildViewTree));
        CardsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)LibraryBrowserViewBuilder.BuildGrid(root));
        TwoPaneList.ItemTemplate = new FuncDataTemplate<object>((_, _) => Build(LibraryBrowserViewBuilder.BuildRowTemplate));
        SourceList.ItemTemplate = new FuncDataTemplate<object>((_, _) => Build(LibraryBrowserViewBuilder.BuildView));
        ChipList.ItemTemplate = new FuncDataTemplate<object>((_, _) => Build(LibraryBrowserViewBuilder.BuildFilterChip));
        ChipList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)LibraryBrowserViewBuilder.BuildWrapPanel(root));
        Resources["ConflictOptionTemplate"] = new FuncDataTemplate<object>((_, _) => Build(LibraryBrowserViewBuilder.BuildLibraryItem));

        // Ctrl+F reaches the view once it holds the focus: it takes it when it shows.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && IsVisible)
                Dispatcher.UIThread.Post(() => Focus());
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not LibraryBrowseViewModel vm)
                return;
            vm.ImportFileRequested = PickImportAsync;
            vm.ExportRequested = ExportAsync;
        };
    }

    private async Task<string?> PickImportAsync()
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
            return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false });
        return files.Count == 0 ? null : files[0].TryGetLocalPath();
    }

    /// <summary>The export dialog in its own window, then the file to write.</summary>
    private async Task<string?> ExportAsync(LibraryExportDialogViewModel dialog)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return null;
        var window = new Window
        {
            Title = Localisation.Loc.Get("programming.library.export.title"),
            Width = 480,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new LibraryExportDialog(dialog),
        };
        // The keys 1-9 reach the dialog once it holds the focus.
        window.Opened += (_, _) => ((Control)window.Content!).Focus();
        if (!await window.ShowDialog<bool>(owner))
            return null;
        var extension = dialog.Executable ? LibraryPack.ExecutableExtension : LibraryPack.PlainExtension;
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = "programs" + extension,
            DefaultExtension = extension,
        });
        return file?.TryGetLocalPath();
    }

    /// <summary>Hands the view to the builders as their root object.</summary>
    private sealed class RootProvider(LibraryBrowserView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
