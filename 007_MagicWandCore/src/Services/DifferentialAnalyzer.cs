/*
 * Sorts the entries of a differential manifest into files to download, files to delete and files
 * already current. It decides by hashing local copies with the manifest's algorithm through
 * IChecksumValidator. Every entry path is first checked to resolve inside the install directory,
 * and one bad path aborts the whole analysis. The result also carries the summed compressed size
 * of the downloads, and progress is reported per entry.
 */
using MagicWand.Core.Models;
using MagicWand.Core.Validation;
using Microsoft.Extensions.Logging;

namespace MagicWand.Core.Services;

/// <summary>
/// Each manifest entry lands in exactly one of the three lists.
/// </summary>
public sealed class DifferentialAnalysis
{
    public required IReadOnlyList<DifferentialFileEntry> ToDownload { get; init; }
    public required IReadOnlyList<DifferentialFileEntry> ToDelete { get; init; }
    public required IReadOnlyList<DifferentialFileEntry> Skipped { get; init; }

    /// <summary>Total bytes that need to be downloaded (compressed sizes of files to update).</summary>
    public long TotalDownloadSize { get; init; }
}

public sealed class DifferentialAnalyzer
{
    private readonly IChecksumValidator _checksumValidator;
    private readonly ILogger<DifferentialAnalyzer> _logger;

    public DifferentialAnalyzer(IChecksumValidator checksumValidator, ILogger<DifferentialAnalyzer> logger)
    {
        _checksumValidator = checksumValidator;
        _logger = logger;
    }

    /// <summary>
    /// The algorithm name is matched case-insensitively, and an unknown name throws
    /// NotSupportedException before any file is read.
    /// </summary>
    public async Task<DifferentialAnalysis> AnalyzeAsync(
        DifferentialManifest manifest,
        string installDirectory,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        // Parse checksum algorithm from manifest
        var algorithm = manifest.ChecksumAlgorithm.ToLowerInvariant() switch
        {
            "sha256" => ChecksumAlgorithm.Sha256,
            "sha384" => ChecksumAlgorithm.Sha384,
            "sha512" => ChecksumAlgorithm.Sha512,
            _ => throw new NotSupportedException(
                $"Unsupported checksum algorithm in manifest: '{manifest.ChecksumAlgorithm}'.")
        };

        var toDownload = new List<DifferentialFileEntry>();
        var toDelete = new List<DifferentialFileEntry>();
        var skipped = new List<DifferentialFileEntry>();
        long totalDownloadSize = 0;

        var total = manifest.Files.Count;
        var processed = 0;

        foreach (var entry in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();

            // This runs for delete entries too, so a path that escapes the install directory
            // throws InvalidDataException even when nothing would be written.
            EnsureWithinDirectory(installDirectory, entry.Path);

            if (entry.Action == FileAction.Delete)
            {
                toDelete.Add(entry);
            }
            else
            {
                var localPath = Path.Combine(installDirectory, entry.Path);
                // Only a local file with a manifest checksum can be skipped. The checksum must be
                // bare hex, because ComputeChecksumAsync returns the digest without an algorithm
                // prefix. Case is ignored because ComputeChecksumAsync returns lowercase.
                if (File.Exists(localPath) && entry.Checksum is not null)
                {
                    var localChecksum = await _checksumValidator.ComputeChecksumAsync(localPath, algorithm, ct);
                    if (localChecksum.Equals(entry.Checksum, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogDebug("Skipping up-to-date file: {RelativePath}", entry.Path);
                        skipped.Add(entry);
                    }
                    else
                    {
                        _logger.LogDebug("Checksum mismatch for {RelativePath}; queuing for download", entry.Path);
                        toDownload.Add(entry);
                        // The download size adds the entry's CompressedSize, not its uncompressed
                        // size.
                        totalDownloadSize += entry.CompressedSize;
                    }
                }
                else
                {
                    _logger.LogDebug("File missing or no checksum provided, queuing: {RelativePath}", entry.Path);
                    toDownload.Add(entry);
                    totalDownloadSize += entry.CompressedSize;
                }
            }

            processed++;
            // Percent counts entries, not bytes: after 3 of 4 entries it reports 75 whatever the
            // file sizes.
            progress?.Report(new UpdateProgress
            {
                Phase = UpdatePhase.Applying,
                PercentComplete = total > 0 ? (processed * 100d / total) : 0,
                CurrentFile = entry.Path,
                StatusMessage = $"Analysing {processed}/{total} files..."
            });
        }

        _logger.LogInformation(
            "Differential analysis complete: {Download} to download, {Delete} to delete, {Skip} skipped",
            toDownload.Count, toDelete.Count, skipped.Count);

        return new DifferentialAnalysis
        {
            ToDownload = toDownload,
            ToDelete = toDelete,
            Skipped = skipped,
            TotalDownloadSize = totalDownloadSize
        };
    }

    /// <summary>
    /// Resolves both paths to full form and inspects the relative path between them. A result of
    /// .., anything starting with ../ or ..\, or a rooted path counts as escaping; GetRelativePath
    /// returns a rooted path when the target is on another drive. A result of . means the entry
    /// names the directory itself. For example, sub/../app.dll passes as app.dll, while ../app.dll
    /// throws. An empty base means the current directory.
    /// </summary>
    private static void EnsureWithinDirectory(string baseDirectory, string relativePath)
    {
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
        var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
        var relative = Path.GetRelativePath(basePath, fullPath);

        if (relative == "." || relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) ||
            Path.IsPathRooted(relative))
        {
            throw new InvalidDataException(
                $"Manifest file path '{relativePath}' resolves outside the install directory.");
        }
    }
}
