/*
 * Open and save dialogs for .cas notebooks over the window's storage provider. The window is
 * looked up on each call through the supplied function. Both pickers return a local file path, or
 * null when there is no window or no usable choice.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace Meldero.Desktop.Notebook;

/// <summary>The .cas open and save pickers over the window's storage provider.</summary>
public sealed class CasNotebookStoragePickers(Func<TopLevel?> topLevel) : ICasNotebookFilePicker, ICasNotebookSaveLocationPicker
{
    private static readonly FilePickerFileType Notebook = new("CAS notebook") { Patterns = ["*.cas"] };

    public async Task<string?> PickOpenAsync()
    {
        // With no window, no dialog opens and the answer is null.
        if (topLevel() is not { } top)
            return null;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [Notebook],
        });
        // A cancelled dialog, a file without a local path, or a name not ending in .cas all give
        // null.
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        return path is not null && path.EndsWith(".cas", StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    public async Task<string?> PickSaveAsync(string suggestedName)
    {
        if (topLevel() is not { } top)
            return null;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = suggestedName,
            DefaultExtension = "cas",
            FileTypeChoices = [Notebook],
        });
        var path = file?.TryGetLocalPath();
        // A chosen name without .cas gets it appended, so "work" becomes "work.cas".
        return path is null ? null : path.EndsWith(".cas", StringComparison.OrdinalIgnoreCase) ? path : path + ".cas";
    }
}
