namespace Meldero.Desktop.SecretStores;

/// <summary>File-picker seams for the key mover (store = a .castkeys file):
/// one seam per verb because the platform pickers differ in shape (Avalonia's
/// SaveFilePickerAsync/OpenFilePickerAsync on both platforms; WinUI's FileSavePicker and
/// FileOpenPicker). Import returns the file's bytes directly - the envelope carries no
/// filesystem path behind it.</summary>
public interface IKeyFilePicker
{
    /// <returns>The chosen path; null on cancel.</returns>
    Task<string?> SaveCastKeysAsync(byte[] bytes, string suggestedFileName, CancellationToken ct);

    /// <returns>The chosen file's bytes; null on cancel.</returns>
    Task<byte[]?> OpenCastKeysAsync(CancellationToken ct);
}
