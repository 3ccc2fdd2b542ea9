// Stand-in for the MagicWand.Compression library (interfaces and option types), which no package
// registry here serves: only the members MagicWand.Core calls.
namespace MagicWand.Compression;

public interface IArchiveExtractor
{
    Task ExtractAsync(string archivePath, string destinationDirectory, ExtractionOptions? options = null,
        IProgress<ExtractionProgress>? progress = null, CancellationToken ct = default);
}

public interface IArchiveCompressor
{
    /// <summary>File extension of the archives this compressor writes, without the dot.</summary>
    string Format { get; }

    Task CompressAsync(string sourceDirectory, string archivePath, CompressionOptions? options,
        IProgress<ExtractionProgress>? progress, CancellationToken ct);
}

public sealed class CompressionOptions
{
    /// <summary>Glob patterns, relative to the source directory, of files left out.</summary>
    public IReadOnlyList<string>? ExcludePatterns { get; set; }
}

public sealed class ExtractionOptions
{
    public bool OverwriteExisting { get; set; }
}

public sealed class ExtractionProgress
{
    public string? CurrentFile { get; set; }
    public long BytesProcessed { get; set; }
    public long TotalBytes { get; set; }
}
