using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Programming;
using System;
using System.Threading.Tasks;

namespace Meldero.Desktop.Views.Programming.Library;

/// <summary>
/// The library's Sources manager. Every row badges its two independent axes in plain language:
/// the writable axis (editable folder vs read-only web share) and the provenance axis
/// (trusted vs untrusted), alongside per-source refresh, review-and-trust and a menu for the
/// refresh cadence and removal.
///
/// The bound <see cref="LibrarySourceManagerViewModel"/> owns the list and commands; the folder
/// pick runs here through Avalonia's storage provider
/// (<c>TopLevel.GetTopLevel(this)?.StorageProvider</c>) and is handed to the view-model as a
/// <see cref="FolderPick"/>, so the view-model stays GUI-type free.
/// </summary>
public partial class LibrarySourceManagerView : UserControl
{
    public LibrarySourceManagerView()
    {
        InitializeComponent();

        //  Wire on DataContextChanged too, because the DataContext can arrive after InitializeComponent.
        DataContextChanged += (_, _) => WireFolderPicker();
        // Covers a DataContext already set before the handler was attached.
        WireFolderPicker();
    }

    private void WireFolderPicker()
    {
        if (DataContext is LibrarySourceManagerViewModel vm)
            vm.FolderPickRequested = PickFolderAsync;
    }

    //  Opens the host's native folder picker via Avalonia's storage provider. Hands back the
    //  absolute path plus the folder's display name (its basename).
    private async Task<FolderPick?> PickFolderAsync()
    {
        // A control not yet attached to a window has no top level, so the pick ends as if
        // cancelled.
        IStorageProvider? storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage == null)
            return null;

        var options = new FolderPickerOpenOptions
        {
            Title = "Add a library source folder".Tr(),
            AllowMultiple = false
        };

        System.Collections.Generic.IReadOnlyList<IStorageFolder> picked = await storage.OpenFolderPickerAsync(options);
        // The dialog was dismissed without a choice.
        if (picked == null || picked.Count == 0)
            return null;

        IStorageFolder folder = picked[0];
        string path = folder.Path.IsAbsoluteUri && folder.Path.IsFile
            ? folder.Path.LocalPath
            : folder.Path.ToString();
        string? name = string.IsNullOrWhiteSpace(folder.Name) ? null : folder.Name;

        // A blank path is reported as no pick, the same as a cancelled dialog.
        return string.IsNullOrWhiteSpace(path) ? null : new FolderPick(path, name);
    }
}
