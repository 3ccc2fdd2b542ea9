/*
 * Shows the main window's save and open dialogs and returns the chosen file's local path. It
 * returns null when there is no classic desktop main window, when the user cancels, or when the
 * picked item has no local path. Save offers workbook, CSV and any-file choices; open puts a
 * combined workbook-or-CSV filter ahead of those same three.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace Meldero.Desktop.Spreadsheet;

/// <summary>The save and open dialogs of the main window's storage provider.</summary>
public sealed class AvaloniaSpreadsheetFilePicker : ISpreadsheetFilePicker
{
    /// <summary>
    /// The workbook pattern is built from the store's extension, so ".mwb" becomes "*.mwb"; the
    /// last entry lets any file through.
    /// </summary>
    private static readonly FilePickerFileType[] Types =
    [
        new("Meldero workbook") { Patterns = ["*" + WorkbookFileStore.Extension] },
        new("CSV") { Patterns = ["*.csv"] },
        FilePickerFileTypes.All,
    ];

    /// <summary>Opening takes either kind, so a CSV to import shows as readily as a workbook.</summary>
    private static readonly FilePickerFileType[] OpenTypes =
        [new("Meldero workbook or CSV") { Patterns = ["*" + WorkbookFileStore.Extension, "*.csv"] }, .. Types];

    /// <summary>
    /// This is looked up again on every call; it is null under a non-desktop lifetime or while no
    /// main window is set.
    /// </summary>
    private static IStorageProvider? Provider
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider;

    public async Task<string?> PickSaveAsync(string suggestedFileName, CancellationToken ct = default)
    {
        // Without a provider no dialog is shown and the caller gets null.
        if (Provider is not { } provider) return null;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = suggestedFileName,
            FileTypeChoices = Types,
        });
        // A cancelled dialog gives a null file, and an item that is not a local file gives a null
        // path.
        return file?.TryGetLocalPath();
    }

    public async Task<string?> PickOpenAsync(CancellationToken ct = default)
    {
        if (Provider is not { } provider) return null;
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions { FileTypeFilter = OpenTypes });
        // Only the first picked file is used; an empty list from a cancelled dialog gives null.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
