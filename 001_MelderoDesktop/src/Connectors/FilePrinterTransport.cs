using Meldero.Engine.Connectors.EscPos;

namespace Meldero.Desktop.Connectors;

/// <summary>
/// STAND-IN for the receipt printer, a device that is not here: appends the ESC/POS bytes it
/// receives to a file in the user's data folder and answers the probe as an 80 mm printer.
/// </summary>
public sealed class FilePrinterTransport(string path) : IEscPosTransport
{
    public const int Columns = 48;

    /// <summary>The file the printed bytes go to.</summary>
    public string Path { get; } = path;

    public async Task WriteAsync(byte[] data, CancellationToken ct)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        await using var file = new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.Read);
        await file.WriteAsync(data, ct).ConfigureAwait(false);
    }

    public Task<PrinterCapabilities> ProbeAsync(CancellationToken ct) => Task.FromResult(new PrinterCapabilities(Columns));
}
