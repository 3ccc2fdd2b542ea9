// Stand-in for MagicWand.Compression's CompositeArchiveExtractor (no registry here serves that
// library): tells zip, tar.gz and tar apart by their leading bytes and hands them to
// System.IO.Compression and System.Formats.Tar. 7z archives are not supported by this stand-in.
using System.Formats.Tar;
using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace MagicWand.Compression.Extractors;

public sealed class CompositeArchiveExtractor : IArchiveExtractor
{
    private readonly ILogger<CompositeArchiveExtractor> _logger;

    public CompositeArchiveExtractor(ILogger<CompositeArchiveExtractor> logger)
    {
        _logger = logger;
    }

    public async Task ExtractAsync(string archivePath, string destinationDirectory, ExtractionOptions? options = null,
        IProgress<ExtractionProgress>? progress = null, CancellationToken ct = default)
    {
        var overwrite = options?.OverwriteExisting ?? false;
        Directory.CreateDirectory(destinationDirectory);

        var header = new byte[262];
        int length;
        await using (var probe = File.OpenRead(archivePath))
        {
            length = await probe.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, ct);
        }

        _logger.LogDebug("Extracting {Archive} to {Destination}", archivePath, destinationDirectory);
        if (length >= 4 && header[0] == 'P' && header[1] == 'K' && header[2] == 3 && header[3] == 4)
        {
            await Task.Run(() => ZipFile.ExtractToDirectory(archivePath, destinationDirectory, overwrite), ct);
        }
        else if (length >= 2 && header[0] == 0x1F && header[1] == 0x8B)
        {
            await using var gzip = new GZipStream(File.OpenRead(archivePath), CompressionMode.Decompress);
            await TarFile.ExtractToDirectoryAsync(gzip, destinationDirectory, overwrite, ct);
        }
        else if (length >= 262 && System.Text.Encoding.ASCII.GetString(header, 257, 5) == "ustar")
        {
            await TarFile.ExtractToDirectoryAsync(archivePath, destinationDirectory, overwrite, ct);
        }
        else
        {
            throw new NotSupportedException($"Unsupported archive format: {archivePath}");
        }
    }
}
