/*
 * Creates, lists, restores and prunes compressed backups of the install directory.
 * CreateBackupAsync names each archive backup-{version}-{timestamp}.{format}, and GetBackupsAsync
 * parses that same name back with a regex, so the name format, timestamp pattern and regex must
 * stay in step. RotateBackupsAsync relies on GetBackupsAsync returning the newest backup first.
 * The platform services only supply the default backup location when none is configured.
 */
using System.Text.RegularExpressions;
using MagicWand.Compression;
using MagicWand.Core.Configuration;
using MagicWand.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MagicWand.Core.Services;

internal sealed partial class BackupService : IBackupService
{
    private readonly IArchiveCompressor _compressor;
    private readonly IArchiveExtractor _extractor;
    private readonly MagicWandOptions _options;
    private readonly IPlatformServices _platformServices;
    private readonly ILogger<BackupService> _logger;

    public BackupService(
        IArchiveCompressor compressor,
        IArchiveExtractor extractor,
        IOptions<MagicWandOptions> options,
        IPlatformServices platformServices,
        ILogger<BackupService> logger)
    {
        _compressor = compressor;
        _extractor = extractor;
        _options = options.Value;
        _platformServices = platformServices;
        _logger = logger;
    }

    public async Task<string> CreateBackupAsync(
        string installDirectory,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        var backupDir = GetBackupDirectory(installDirectory);
        Directory.CreateDirectory(backupDir);

        // This is a UTC stamp to the second. GetBackupsAsync parses it with the same pattern and
        // treats it as UTC.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var currentVersion = _options.CurrentVersion.ToString();
        var backupFileName = $"backup-{currentVersion}-{timestamp}.{_compressor.Format}";
        var backupPath = Path.Combine(backupDir, backupFileName);

        _logger.LogInformation("Creating backup of {InstallDir} to {BackupPath}", installDirectory, backupPath);

        progress?.Report(new UpdateProgress
        {
            Phase = UpdatePhase.BackingUp,
            StatusMessage = "Creating backup..."
        });

        // An empty exclude list is passed as null rather than as an empty collection.
        var compressionOptions = new CompressionOptions
        {
            ExcludePatterns = _options.Backup.ExcludePatterns.Count > 0
                ? _options.Backup.ExcludePatterns
                : null
        };

        // Turns the compressor's progress into backup-phase updates. For example, 50 of 200 bytes
        // gives 25 percent; a zero total gives 0, and the value is capped at 100.
        var extractionProgress = progress is not null
            ? new Progress<ExtractionProgress>(ep =>
                progress.Report(new UpdateProgress
                {
                    Phase = UpdatePhase.BackingUp,
                    CurrentFile = ep.CurrentFile,
                    BytesDownloaded = ep.BytesProcessed,
                    TotalBytes = ep.TotalBytes,
                    PercentComplete = ep.TotalBytes > 0
                        ? Math.Min(100d, ep.BytesProcessed * 100.0 / ep.TotalBytes)
                        : 0,
                    StatusMessage = ep.CurrentFile is not null
                        ? $"Backing up: {ep.CurrentFile}"
                        : "Backing up..."
                }))
            : null;

        await _compressor.CompressAsync(
            installDirectory, backupPath, compressionOptions, extractionProgress, ct);

        // The archive size is read from disk after compression, and FileInfo.Length throws if the
        // archive was not created.
        var backupFileInfo = new FileInfo(backupPath);
        _logger.LogInformation("Backup created: {BackupPath} ({Size} bytes)", backupPath, backupFileInfo.Length);

        progress?.Report(new UpdateProgress
        {
            Phase = UpdatePhase.BackingUp,
            PercentComplete = 100,
            StatusMessage = "Backup complete."
        });

        return backupPath;
    }

    public async Task RestoreBackupAsync(
        string backupArchivePath,
        string installDirectory,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        // Checked up front so a missing archive fails with a clear FileNotFoundException before
        // any extraction starts.
        if (!File.Exists(backupArchivePath))
        {
            throw new FileNotFoundException($"Backup archive not found: {backupArchivePath}", backupArchivePath);
        }

        _logger.LogInformation("Restoring backup from {BackupPath} to {InstallDir}", backupArchivePath, installDirectory);

        progress?.Report(new UpdateProgress
        {
            Phase = UpdatePhase.Extracting,
            StatusMessage = "Restoring from backup..."
        });

        // Files already in the install directory are overwritten with their backed-up copies.
        var extractionOptions = new ExtractionOptions { OverwriteExisting = true };
        await _extractor.ExtractAsync(backupArchivePath, installDirectory, extractionOptions, ct: ct);

        _logger.LogInformation("Backup restored successfully from {BackupPath}", backupArchivePath);

        progress?.Report(new UpdateProgress
        {
            Phase = UpdatePhase.Extracting,
            PercentComplete = 100,
            StatusMessage = "Restore complete."
        });
    }

    /// <summary>
    /// Lists the backups in the backup directory of the configured install directory, or returns an
    /// empty list when that directory does not exist. The work is synchronous, and the result is
    /// wrapped in a completed task.
    /// </summary>
    public Task<IReadOnlyList<BackupInfo>> GetBackupsAsync(CancellationToken ct = default)
    {
        var backupDir = GetBackupDirectory(_options.InstallDirectory);
        if (!Directory.Exists(backupDir))
        {
            return Task.FromResult<IReadOnlyList<BackupInfo>>(Array.Empty<BackupInfo>());
        }

        var backups = new List<BackupInfo>();
        var files = Directory.GetFiles(backupDir, "backup-*.*");

        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file);
            // Parse: backup-{version}-{timestamp}.{ext}
            var match = BackupFileNamePattern().Match(fileName);
            // Files that share the backup- prefix but do not fit the full name pattern are
            // ignored.
            if (!match.Success)
            {
                continue;
            }

            // Group 1 is greedy, so the split falls at the last hyphen before the 14 digits. For
            // example, backup-1.0-beta-{14 digits}.zip yields version 1.0-beta.
            var version = match.Groups[1].Value;
            var timestampStr = match.Groups[2].Value;

            // Names whose 14 digits are not a valid calendar time are skipped too. The stamp is
            // read as UTC to match how it was written.
            if (!DateTime.TryParseExact(
                    timestampStr,
                    "yyyyMMddHHmmss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var createdAt))
            {
                continue;
            }

            var fileInfo = new FileInfo(file);
            backups.Add(new BackupInfo
            {
                FilePath = file,
                Version = version,
                CreatedAt = new DateTimeOffset(createdAt, TimeSpan.Zero),
                FileSize = fileInfo.Length
            });
        }

        // Sort newest first
        backups.Sort((a, b) => b.CreatedAt.CompareTo(a.CreatedAt));

        return Task.FromResult<IReadOnlyList<BackupInfo>>(backups);
    }

    /// <summary>
    /// Keeps the first MaxBackups entries of the newest-first list and deletes the rest. With
    /// MaxBackups 3 and five backups, indices 3 and 4, the two oldest, are removed.
    /// </summary>
    public async Task RotateBackupsAsync(CancellationToken ct = default)
    {
        var maxBackups = _options.Backup.MaxBackups;
        var backups = await GetBackupsAsync(ct);

        if (backups.Count <= maxBackups)
        {
            return;
        }

        // Delete oldest backups beyond limit
        for (var i = maxBackups; i < backups.Count; i++)
        {
            try
            {
                File.Delete(backups[i].FilePath);
                _logger.LogDebug("Deleted old backup: {Path}", backups[i].FilePath);
            }
            catch (Exception ex)
            {
                // A failed delete is logged and the loop moves on, so one file that cannot be
                // deleted does not stop pruning of the others.
                _logger.LogWarning(ex, "Failed to delete old backup: {Path}", backups[i].FilePath);
            }
        }
    }

    private string GetBackupDirectory(string installDirectory)
    {
        // A non-empty configured backup directory overrides the platform default; null and empty
        // both count as unset.
        if (!string.IsNullOrEmpty(_options.Backup.BackupDirectory))
        {
            return _options.Backup.BackupDirectory;
        }

        return _platformServices.GetDefaultBackupDirectory(installDirectory);
    }

    /// <summary>
    /// The pattern is anchored at both ends, so the stamp must be exactly 14 digits and only the
    /// .7z and .zip extensions match.
    /// </summary>
    [GeneratedRegex(@"^backup-(.+)-(\d{14})\.(7z|zip)$")]
    private static partial Regex BackupFileNamePattern();
}
