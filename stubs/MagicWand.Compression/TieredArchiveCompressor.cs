// Stand-in for MagicWand.Compression's TieredArchiveCompressor (no registry here serves that
// library): always takes the zip tier through System.IO.Compression; the 7-Zip tier is not used.
using System.IO.Compression;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Logging;

namespace MagicWand.Compression.Compressors;

public sealed class TieredArchiveCompressor : IArchiveCompressor
{
    private readonly ILogger<TieredArchiveCompressor> _logger;

    public TieredArchiveCompressor(string? sevenZipExecutablePath, ILogger<TieredArchiveCompressor> logger)
    {
        _logger = logger;
        _logger.LogDebug("7-Zip at {Path} is not used; archives are written as zip", sevenZipExecutablePath);
    }

    public string Format => "zip";

    public Task CompressAsync(string sourceDirectory, string archivePath, CompressionOptions? options,
        IProgress<ExtractionProgress>? progress, CancellationToken ct)
    {
        var matcher = new Matcher();
        matcher.AddInclude("**/*");
        matcher.AddExcludePatterns(options?.ExcludePatterns ?? []);
        var files = matcher.GetResultsInFullPath(sourceDirectory).ToList();
        var total = files.Sum(f => new FileInfo(f).Length);

        return Task.Run(() =>
        {
            long done = 0;
            using var zip = ZipFile.Open(archivePath, ZipArchiveMode.Create);
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                var entryName = Path.GetRelativePath(sourceDirectory, file).Replace('\\', '/');
                zip.CreateEntryFromFile(file, entryName);
                done += new FileInfo(file).Length;
                progress?.Report(new ExtractionProgress { CurrentFile = entryName, BytesProcessed = done, TotalBytes = total });
            }
        }, ct);
    }
}
