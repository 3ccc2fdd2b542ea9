using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;

namespace Meldero.Desktop.SecretStores;

/// <summary><see cref="IKeyFilePicker"/> over the window's storage provider.</summary>
public sealed class AvaloniaKeyFilePicker(TopLevel owner) : IKeyFilePicker
{
    private static readonly FilePickerFileType CastKeys = new("Keys (.castkeys)") { Patterns = ["*.castkeys"] };

    public async Task<string?> SaveCastKeysAsync(byte[] bytes, string suggestedFileName, CancellationToken ct)
    {
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "castkeys",
            FileTypeChoices = [CastKeys],
        });
        if (file is null)
            return null;
        await using (var stream = await file.OpenWriteAsync())
            await stream.WriteAsync(bytes, ct);
        return file.TryGetLocalPath() ?? file.Name;
    }

    public async Task<byte[]?> OpenCastKeysAsync(CancellationToken ct)
    {
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { FileTypeFilter = [CastKeys] });
        if (files.Count == 0)
            return null;
        await using var stream = await files[0].OpenReadAsync();
        using var copy = new MemoryStream();
        await stream.CopyToAsync(copy, ct);
        return copy.ToArray();
    }
}

/// <summary><see cref="IKeyClipboard"/> over the window's clipboard.</summary>
public sealed class AvaloniaKeyClipboard(TopLevel owner) : IKeyClipboard
{
    public Task SetTextAsync(string text, CancellationToken ct) => owner.Clipboard!.SetTextAsync(text);

    public async Task<string> GetTextAsync(CancellationToken ct) => await owner.Clipboard!.TryGetTextAsync() ?? string.Empty;
}
