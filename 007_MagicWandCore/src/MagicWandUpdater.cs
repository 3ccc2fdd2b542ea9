/*
 * Runs a self-update in three phases (check, download, apply), plus rollback, and hands the actual
 * work to injected services for manifests, downloads, extraction, backups, checksums and applying.
 * CheckForUpdateAsync reads the remote manifest, compares it with the configured current version
 * and the stored preferences, and picks one download source. DownloadUpdateAsync fetches either a
 * differential set of files or a single archive into the platform temp directory, and falls back
 * from differential to the full archive. ApplyUpdateAsync extracts, backs up and passes an
 * ApplyContext to the applier. Download and apply each hold an install-directory lock for their
 * whole run, so they must be called one after another, as CheckDownloadAndApplyAsync does.
 */
using MagicWand.Compression;
using MagicWand.Core.Configuration;
using MagicWand.Core.Models;
using MagicWand.Core.Services;
using MagicWand.Core.Validation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Runtime.InteropServices;

namespace MagicWand.Core;

/// <summary>
/// Central orchestrator for the MagicWand self-update client.
/// </summary>
public sealed class MagicWandUpdater : IMagicWand
{
    /// <summary>
    /// Options value captured once in the constructor; CurrentVersion, InstallDirectory and the
    /// Backup and Download settings are all read from this one object.
    /// </summary>
    private readonly MagicWandOptions _options;
    private readonly IManifestProvider _manifestProvider;
    private readonly IUpdateDownloader _downloader;
    private readonly IArchiveExtractor _archiveExtractor;
    private readonly IBackupService _backupService;
    private readonly IUpdateApplier _updateApplier;
    private readonly IUpdatePreferencesStore _preferencesStore;
    private readonly IChecksumValidator _checksumValidator;
    private readonly IVersionComparer _versionComparer;
    private readonly IPlatformServices _platformServices;
    /// <summary>
    /// Used only by the differential path, where its analysis splits the differential manifest into
    /// files to download, files to delete and files skipped for the install directory.
    /// </summary>
    private readonly DifferentialAnalyzer _differentialAnalyzer;
    private readonly ILogger<MagicWandUpdater> _logger;

    public MagicWandUpdater(
        IOptions<MagicWandOptions> options,
        IManifestProvider manifestProvider,
        IUpdateDownloader downloader,
        IArchiveExtractor archiveExtractor,
        IBackupService backupService,
        IUpdateApplier updateApplier,
        IUpdatePreferencesStore preferencesStore,
        IChecksumValidator checksumValidator,
        IVersionComparer versionComparer,
        IPlatformServices platformServices,
        DifferentialAnalyzer differentialAnalyzer,
        ILogger<MagicWandUpdater> logger)
    {
        // Reads options.Value once, so every later call in this instance works with the same
        // settings object.
        _options = options.Value;
        _manifestProvider = manifestProvider;
        _downloader = downloader;
        _archiveExtractor = archiveExtractor;
        _backupService = backupService;
        _updateApplier = updateApplier;
        _preferencesStore = preferencesStore;
        _checksumValidator = checksumValidator;
        _versionComparer = versionComparer;
        _platformServices = platformServices;
        _differentialAnalyzer = differentialAnalyzer;
        _logger = logger;
    }

    // ==================================================================
    // Check
    // ==================================================================

    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default)
    {
        // Cleanup runs before anything else, so even a check that ends early with an error first
        // removes staging directories and .part files older than StaleTempAge.
        CleanupStaleTempFiles();

        _logger.LogInformation("Checking for updates from {ManifestUrl}", _options.ManifestUrl);

        UpdateManifest? manifest;
        try
        {
            // HttpRequestException is caught before the general Exception, so network failures get
            // their own NetworkError status instead of the generic Error.
            manifest = await _manifestProvider.GetManifestAsync(ct);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Network error while fetching update manifest");
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.NetworkError,
                ErrorMessage = "Network error: " + ex.Message
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while fetching update manifest");
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.Error,
                ErrorMessage = ex.Message
            };
        }

        // 304 Not Modified → manifest == null, no update info changed
        if (manifest == null)
        {
            _logger.LogInformation("Manifest unchanged (304); no update available");
            return new UpdateCheckResult { Status = UpdateCheckStatus.NoUpdateAvailable };
        }

        // Validate manifest version field
        if (manifest.ManifestVersion != 1)
        {
            // Only manifest format version 1 is accepted; any other number stops the check with
            // ManifestError before the version string is parsed.
            _logger.LogError("Unsupported manifest version: {Version}", manifest.ManifestVersion);
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.ManifestError,
                ErrorMessage = $"Unsupported manifest version: {manifest.ManifestVersion}"
            };
        }

        // Parse and compare versions
        Version manifestVersion;
        try
        {
            // A parse failure becomes a ManifestError result instead of propagating, so a
            // malformed version string in the manifest never throws out of CheckForUpdateAsync.
            manifestVersion = _versionComparer.Parse(manifest.Version);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse manifest version string '{Version}'", manifest.Version);
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.ManifestError,
                ErrorMessage = $"Invalid version string in manifest: '{manifest.Version}'"
            };
        }

        // Equal versions count as up to date: with CurrentVersion 2.1.0, a manifest of 2.1.0
        // returns NoUpdateAvailable and only 2.1.1 or higher goes on.
        if (manifestVersion <= _options.CurrentVersion)
        {
            _logger.LogInformation(
                "Already up to date (current={Current}, manifest={Manifest})",
                _options.CurrentVersion, manifestVersion);
            return new UpdateCheckResult { Status = UpdateCheckStatus.NoUpdateAvailable };
        }

        // Check preferences (skipped version / remind-later)
        var prefs = await _preferencesStore.LoadAsync(ct);

        // A skipped version suppresses that version and every older one: with SkippedVersion
        // 2.3.0, a manifest of 2.2.0 or 2.3.0 returns Skipped, while 2.4.0 continues to the
        // remind-later check.
        if (!string.IsNullOrEmpty(prefs.SkippedVersion))
        {
            try
            {
                var skipped = _versionComparer.Parse(prefs.SkippedVersion);
                if (skipped >= manifestVersion)
                {
                    _logger.LogInformation("Update {Version} is skipped by user preference", manifest.Version);
                    return new UpdateCheckResult { Status = UpdateCheckStatus.Skipped };
                }
            }
            catch (Exception ex)
            {
                // A preference that cannot be parsed is logged and ignored, so a corrupt entry
                // never blocks updates.
                _logger.LogWarning(ex, "Could not parse skipped version '{Version}'; ignoring", prefs.SkippedVersion);
            }
        }

        // Remind-later is checked after skipping, so a skipped version reports Skipped even while
        // a reminder is pending; once RemindAfter lies in the past it has no effect.
        if (prefs.RemindAfter.HasValue && DateTimeOffset.UtcNow < prefs.RemindAfter.Value)
        {
            _logger.LogInformation("Remind-later in effect until {RemindAfter}", prefs.RemindAfter.Value);
            return new UpdateCheckResult { Status = UpdateCheckStatus.RemindLater };
        }

        // Select update source
        var source = SelectUpdateSource(manifest, prefs);
        // Null comes back only when none of the four source kinds in SelectUpdateSource fits this
        // manifest and runtime.
        if (source == null)
        {
            _logger.LogError("No suitable download source found in manifest for this platform");
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.ManifestError,
                ErrorMessage = "No suitable download source found in manifest for this platform"
            };
        }

        // Persist last check time
        prefs.LastCheckTime = DateTimeOffset.UtcNow;
        // The check time is saved only on this path; every earlier return, including no-update,
        // skipped and error results, leaves LastCheckTime unchanged.
        await _preferencesStore.SaveAsync(prefs, ct);

        // OriginalManifest travels with the update so DownloadUpdateAsync can fall back to the
        // full archive without fetching the manifest again.
        var update = new UpdateInfo
        {
            Version = manifestVersion,
            ReleaseDate = manifest.ReleaseDate,
            Changelog = manifest.Changelog,
            ChangelogUrl = manifest.ChangelogUrl,
            Mandatory = manifest.Mandatory,
            OriginalManifest = manifest,
            Source = source
        };

        _logger.LogInformation("Update available: {Version} via {SourceType}", manifest.Version, source.Type);
        return new UpdateCheckResult { Status = UpdateCheckStatus.UpdateAvailable, Update = update };
    }

    // ==================================================================
    // Download
    // ==================================================================

    public async Task<DownloadResult> DownloadUpdateAsync(
        UpdateInfo update,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The lock is keyed on the install directory and released by the using declaration when
        // the method returns; a null lock means another holder has it, and the method fails at
        // once instead of waiting.
        using var updateLock = UpdateLock.TryAcquire(_options.InstallDirectory);
        if (updateLock == null)
        {
            _logger.LogWarning("Could not acquire update lock; another update operation may be in progress");
            return new DownloadResult { Success = false, ErrorMessage = "Another update operation is already in progress" };
        }

        var tempDir = _platformServices.GetTempDirectory();
        // CreateDirectory does nothing when the directory already exists, so this step only makes
        // sure the downloads have somewhere to go.
        Directory.CreateDirectory(tempDir);

        // ---------- Differential download ----------
        if (update.Source.Type == UpdateSourceType.Differential)
        {
            // Any failure in the differential attempt comes back as null rather than as an error
            // result, which is what lets this branch fall back.
            var diffResult = await TryDownloadDifferentialAsync(update, tempDir, progress, ct);
            if (diffResult != null)
                return diffResult;

            // Differential failed — check whether a full archive is available for fallback
            _logger.LogWarning("Differential download failed; attempting full archive fallback");
            // Fallback needs a full archive entry in the original manifest; without one the whole
            // download fails.
            if (update.OriginalManifest.Files?.Full == null)
            {
                return new DownloadResult
                {
                    Success = false,
                    ErrorMessage = "Differential download failed and no full archive is available for fallback"
                };
            }

            // Rebuild the update info around the full archive and fall through to single-file download
            var fullFile = update.OriginalManifest.Files.Full;
            // A new UpdateInfo is built because only Source changes; with Type FullArchive, the
            // resulting DownloadedUpdate is extracted as an archive by ApplyUpdateAsync.
            update = new UpdateInfo
            {
                Version = update.Version,
                ReleaseDate = update.ReleaseDate,
                Changelog = update.Changelog,
                ChangelogUrl = update.ChangelogUrl,
                Mandatory = update.Mandatory,
                OriginalManifest = update.OriginalManifest,
                Source = new SelectedUpdateSource
                {
                    Type = UpdateSourceType.FullArchive,
                    Url = fullFile.Url,
                    Checksum = fullFile.Checksum,
                    Size = fullFile.Size
                }
            };
        }

        // ---------- Single-file download ----------
        return await DownloadSingleFileAsync(update, tempDir, progress, ct);
    }

    // ==================================================================
    // Apply
    // ==================================================================

    public async Task<ApplyResult> ApplyUpdateAsync(
        DownloadedUpdate update,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        // DownloadUpdateAsync releases its lock on return, so calling apply right after download,
        // as CheckDownloadAndApplyAsync does, can take the same lock again.
        using var updateLock = UpdateLock.TryAcquire(_options.InstallDirectory);
        if (updateLock == null)
        {
            _logger.LogWarning("Could not acquire update lock for apply phase");
            return new ApplyResult { Success = false, ErrorMessage = "Another update operation is already in progress" };
        }

        var tempDir = _platformServices.GetTempDirectory();
        // Stays empty for differential updates, whose files already sit in the directory held in
        // update.LocalPath; only archive types get a fresh staging directory here.
        var stagingDir = "";

        if (update.SourceType != UpdateSourceType.Differential)
        {
            // The "staging-" prefix matches the pattern CleanupStaleTempFiles scans, so a
            // directory left by an interrupted apply is removed once it is older than
            // StaleTempAge.
            stagingDir = Path.Combine(tempDir, $"staging-{Guid.NewGuid():N}");
            Directory.CreateDirectory(stagingDir);

            _logger.LogInformation("Extracting archive {Archive} to staging {StagingDir}", update.LocalPath, stagingDir);
            progress?.Report(new UpdateProgress { Phase = UpdatePhase.Extracting, StatusMessage = "Extracting update..." });

            // Extraction gets no progress reporter, so callers see only the single Extracting
            // message; exceptions from extraction are not caught here and reach the caller before
            // any backup is made.
            await _archiveExtractor.ExtractAsync(update.LocalPath, stagingDir, progress: null, ct: ct);
        }

        // Create backup if enabled
        string? backupPath = null;
        if (_options.Backup.Enabled)
        {
            // Backup and rotation share one try, so a failure in either aborts before the applier
            // touches the install directory; backupPath stays null when backups are disabled.
            try
            {
                _logger.LogInformation("Creating backup before applying update");
                backupPath = await _backupService.CreateBackupAsync(_options.InstallDirectory, progress, ct);
                await _backupService.RotateBackupsAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Backup failed; aborting update apply to protect installation");
                return new ApplyResult
                {
                    Success = false,
                    ErrorMessage = "Backup failed: " + ex.Message
                };
            }
        }

        // The context bundles what the applier receives: the download, staging and install
        // directories, the options, and a backup path that is null when no backup was made.
        var context = new ApplyContext
        {
            Download = update,
            StagingDirectory = stagingDir,
            InstallDirectory = _options.InstallDirectory,
            BackupPath = backupPath,
            Options = _options
        };

        _logger.LogInformation(
            "Applying update {Version} from {SourceType}",
            update.Update.Version, update.SourceType);

        // The applier's result is returned unchanged; exceptions it throws are not caught here.
        return await _updateApplier.ApplyAsync(context, progress, ct);
    }

    // ==================================================================
    // CheckDownloadAndApply
    // ==================================================================

    public async Task<UpdateResult> CheckDownloadAndApplyAsync(
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Each phase stops the chain at its first failure, and every result carries the check
        // status so the caller can tell how far the run got.
        var checkResult = await CheckForUpdateAsync(ct);

        if (checkResult.Status != UpdateCheckStatus.UpdateAvailable)
        {
            return new UpdateResult
            {
                CheckStatus = checkResult.Status,
                ErrorMessage = checkResult.ErrorMessage
            };
        }

        // Update is non-null here because CheckForUpdateAsync fills it on the only path that
        // returns UpdateAvailable.
        var downloadResult = await DownloadUpdateAsync(checkResult.Update!, progress, ct);
        if (!downloadResult.Success)
        {
            return new UpdateResult
            {
                CheckStatus = checkResult.Status,
                ErrorMessage = downloadResult.ErrorMessage
            };
        }

        // Download is set here because both success paths in this class fill it whenever Success
        // is true.
        var applyResult = await ApplyUpdateAsync(downloadResult.Download!, progress, ct);

        // ErrorMessage is null when applying succeeded and is otherwise copied from the apply
        // result.
        return new UpdateResult
        {
            CheckStatus = checkResult.Status,
            ApplyResult = applyResult,
            ErrorMessage = applyResult.Success ? null : applyResult.ErrorMessage
        };
    }

    // ==================================================================
    // Rollback
    // ==================================================================

    public async Task<RollbackResult> RollbackAsync(
        string? backupArchivePath = null,
        CancellationToken ct = default)
    {
        // Resolve which backup to use (latest if not specified)
        if (string.IsNullOrEmpty(backupArchivePath))
        {
            // With no path given, the first entry returned by the backup service is used, so which
            // backup that is depends on the order GetBackupsAsync returns.
            var backups = await _backupService.GetBackupsAsync(ct);
            if (backups.Count == 0)
            {
                _logger.LogWarning("No backups found; rollback is not possible");
                return new RollbackResult { Success = false, ErrorMessage = "No backups found" };
            }
            backupArchivePath = backups[0].FilePath;
        }

        // An explicit path is checked as well, so a missing file fails at once with a clear
        // message rather than with an exception from inside the restore.
        if (!File.Exists(backupArchivePath))
        {
            _logger.LogError("Backup archive not found: {Path}", backupArchivePath);
            return new RollbackResult
            {
                Success = false,
                ErrorMessage = $"Backup archive not found: {backupArchivePath}"
            };
        }

        _logger.LogInformation("Rolling back installation from backup: {BackupPath}", backupArchivePath);

        try
        {
            // Restore runs without a progress reporter; any exception it throws becomes a failed
            // RollbackResult instead of propagating.
            await _backupService.RestoreBackupAsync(backupArchivePath, _options.InstallDirectory, null, ct);
            _logger.LogInformation("Rollback completed successfully");
            return new RollbackResult { Success = true, RestoredFromBackup = backupArchivePath };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rollback failed");
            return new RollbackResult { Success = false, ErrorMessage = "Rollback failed: " + ex.Message };
        }
    }

    // ==================================================================
    // Private helpers
    // ==================================================================

    /// <summary>
    /// Attempts to download a differential update. Returns null if anything fails
    /// (so the caller can fall back to the full archive path).
    /// </summary>
    private async Task<DownloadResult?> TryDownloadDifferentialAsync(
        UpdateInfo update,
        string tempDir,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        // Every early exit in this method returns null so that DownloadUpdateAsync can switch to
        // the full archive.
        var diffManifestUrl = update.Source.DifferentialManifestUrl;
        if (string.IsNullOrEmpty(diffManifestUrl))
        {
            _logger.LogWarning("Differential source has no manifest URL; cannot proceed");
            return null;
        }

        DifferentialManifest diffManifest;
        try
        {
            diffManifest = await _manifestProvider.GetDifferentialManifestAsync(diffManifestUrl, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch differential manifest from {Url}", diffManifestUrl);
            return null;
        }

        DifferentialAnalysis analysis;
        try
        {
            // Analysis compares the differential manifest with the install directory; a failure
            // here is treated like any other differential failure and triggers the fallback.
            analysis = await _differentialAnalyzer.AnalyzeAsync(
                diffManifest, _options.InstallDirectory, progress, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Differential analysis failed");
            return null;
        }

        // Execution continues past this block: the loops below see empty lists, and the method
        // returns success with an empty staging directory, so no fallback download happens.
        if (analysis.ToDownload.Count == 0 && analysis.ToDelete.Count == 0)
        {
            _logger.LogInformation("Differential analysis: all files are already up to date ({Skipped} skipped)",
                analysis.Skipped.Count);
            // This counts as a successful (empty) download; return success to avoid a false fallback.
        }

        // Build download requests for changed/new files
        var diffStagingDir = Path.Combine(tempDir, $"staging-{Guid.NewGuid():N}");
        Directory.CreateDirectory(diffStagingDir);

        var requests = new List<FileDownloadRequest>();
        foreach (var entry in analysis.ToDownload)
        {
            // URLs not starting with "http" (checked case-insensitively, so "https" also counts)
            // are joined to BaseUrl with exactly one slash: a base ending in "files/" and an entry
            // "/bin/a.dll" give "files/bin/a.dll".
            var downloadUrl = entry.Url;
            // One entry without a URL abandons the whole differential attempt instead of skipping
            // only that file.
            if (string.IsNullOrEmpty(downloadUrl))
            {
                _logger.LogWarning("Differential entry has no URL: {Path}", entry.Path);
                return null;
            }

            // If the URL is relative, resolve against base URL
            if (!downloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                downloadUrl = diffManifest.BaseUrl.TrimEnd('/') + "/" + downloadUrl.TrimStart('/');

            // GetFullPath collapses ".." segments, so an entry such as "../x.dll" resolves outside
            // the staging directory, and the check below then fails the differential attempt.
            var destinationPath = Path.GetFullPath(Path.Combine(diffStagingDir, entry.Path));
            if (!IsPathInsideDirectory(diffStagingDir, destinationPath))
            {
                _logger.LogWarning("Differential entry path resolves outside the staging directory: {Path}", entry.Path);
                return null;
            }

            // A CompressedSize of zero or less is passed as null, meaning no size check; the
            // checksum is passed through whether or not it is set.
            requests.Add(new FileDownloadRequest
            {
                Url = downloadUrl,
                DestinationPath = destinationPath,
                ExpectedSize = entry.CompressedSize > 0 ? entry.CompressedSize : null,
                ExpectedChecksum = entry.Checksum
            });
        }

        // Download the differential files
        IReadOnlyList<DownloadedFile> downloadedFiles;
        try
        {
            // Files download with the configured DifferentialParallelism; an exception anywhere in
            // the batch abandons the differential attempt.
            downloadedFiles = await _downloader.DownloadFilesAsync(
                requests,
                _options.Download.DifferentialParallelism,
                progress,
                ct);

            // Wrap in the right action types
            var actionList = new List<DownloadedFile>();
            foreach (var raw in downloadedFiles)
            {
                // A file whose local path matches a request destination keeps its path relative to
                // the staging directory, so staging-…/bin/a.dll becomes bin/a.dll; otherwise only
                // the file name is kept.
                var relativePath = requests.FirstOrDefault(r => r.DestinationPath == raw.LocalPath) != null
                    ? Path.GetRelativePath(diffStagingDir, raw.LocalPath)
                    : Path.GetFileName(raw.LocalPath);

                actionList.Add(new DownloadedFile
                {
                    LocalPath = raw.LocalPath,
                    OriginalRelativePath = relativePath,
                    Action = FileAction.Update
                });
            }

            // Add deletion entries
            foreach (var del in analysis.ToDelete)
            {
                // Deletion entries have an empty LocalPath and the path from the analysis; they
                // are instructions for the applier only, with nothing to download or verify.
                actionList.Add(new DownloadedFile
                {
                    LocalPath = string.Empty,
                    OriginalRelativePath = del.Path,
                    Action = FileAction.Delete
                });
            }

            downloadedFiles = actionList;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error while downloading differential files");
            return null;
        }

        // Validate checksums where provided
        foreach (var file in downloadedFiles)
        {
            // Deletions, and files whose request has no checksum, are accepted without
            // verification.
            if (file.Action == FileAction.Delete || string.IsNullOrEmpty(file.LocalPath))
                continue;

            var request = requests.FirstOrDefault(r => r.DestinationPath == file.LocalPath);
            if (request?.ExpectedChecksum == null)
                continue;

            try
            {
                // The algorithm name from the manifest is matched case-insensitively; any name
                // other than the three listed falls back to Sha256.
                var algo = diffManifest.ChecksumAlgorithm.ToLowerInvariant() switch
                {
                    "sha256" => ChecksumAlgorithm.Sha256,
                    "sha384" => ChecksumAlgorithm.Sha384,
                    "sha512" => ChecksumAlgorithm.Sha512,
                    _ => ChecksumAlgorithm.Sha256
                };

                var actual = await _checksumValidator.ComputeChecksumAsync(file.LocalPath, algo, ct);
                // Checksums compare case-insensitively; a single mismatch throws away the whole
                // differential download and triggers the fallback.
                if (!actual.Equals(request.ExpectedChecksum, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning(
                        "Checksum mismatch for differential file {Path}; expected {Expected}, got {Actual}",
                        file.OriginalRelativePath, request.ExpectedChecksum, actual);
                    return null; // trigger fallback
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Checksum validation failed for {Path}", file.LocalPath);
                return null;
            }
        }

        // For a differential update, LocalPath is the staging directory and not a file;
        // ApplyUpdateAsync skips extraction because SourceType is Differential.
        var downloaded = new DownloadedUpdate
        {
            LocalPath = diffStagingDir, // For differential, LocalPath is the staging/temp directory
            Update = update,
            SourceType = UpdateSourceType.Differential
        };

        return new DownloadResult { Success = true, Download = downloaded };
    }

    /// <summary>Downloads a single non-differential file (full archive, SFX, or platform-specific).</summary>
    private async Task<DownloadResult> DownloadSingleFileAsync(
        UpdateInfo update,
        string tempDir,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        var source = update.Source;
        // Query string and fragment are cut off before taking the extension, so a URL ending in
        // "app.zip?sig=1" gives ".zip"; a URL without an extension gives an empty one.
        var archiveExtension = Path.GetExtension(source.Url.Split('?', '#')[0]);
        // A fresh GUID in the file name keeps repeated downloads in the same temp directory from
        // overwriting each other.
        var localPath = Path.Combine(tempDir, $"update-{Guid.NewGuid():N}{archiveExtension}");

        _logger.LogInformation("Downloading update archive from {Url} to {LocalPath}", source.Url, localPath);

        try
        {
            await _downloader.DownloadFileAsync(
                source.Url,
                localPath,
                expectedSize: source.Size,
                progress: progress,
                ct: ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Download failed for {Url}", source.Url);
            // Each failure path tries to delete the file so that partial or rejected downloads are
            // not left in the temp directory.
            TryDeleteFile(localPath);
            return new DownloadResult { Success = false, ErrorMessage = "Download failed: " + ex.Message };
        }

        // Checksum validation
        if (!string.IsNullOrEmpty(source.Checksum))
        {
            // Validation runs only when the source lists a checksum; without one the downloaded
            // file is accepted as it is.
            _logger.LogInformation("Validating checksum for downloaded archive");
            bool valid;
            try
            {
                // An exception during validation is reported separately from a plain mismatch, but
                // both delete the file and fail the download.
                valid = await _checksumValidator.ValidateAsync(localPath, source.Checksum, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Checksum validation threw an exception for {LocalPath}", localPath);
                TryDeleteFile(localPath);
                return new DownloadResult { Success = false, ErrorMessage = "Checksum validation error: " + ex.Message };
            }

            if (!valid)
            {
                _logger.LogError("Checksum mismatch for downloaded archive {LocalPath}; expected {Expected}",
                    localPath, source.Checksum);
                TryDeleteFile(localPath);
                return new DownloadResult
                {
                    Success = false,
                    ErrorMessage = "Downloaded file checksum does not match the manifest"
                };
            }

            _logger.LogInformation("Checksum validated successfully");
        }

        // SourceType comes from the source that was actually downloaded, which is FullArchive
        // after a differential fallback.
        var downloadedFile = new DownloadedUpdate
        {
            LocalPath = localPath,
            Update = update,
            SourceType = update.Source.Type
        };

        return new DownloadResult { Success = true, Download = downloadedFile };
    }

    /// <summary>
    /// Selects the most appropriate update source from the manifest.
    /// Priority: platform-specific → differential → full → sfx.
    /// </summary>
    private SelectedUpdateSource? SelectUpdateSource(UpdateManifest manifest, UpdatePreferences preferences)
    {
        // RuntimeIdentifier is the runtime's RID string, for example win-x64, and serves as the
        // lookup key into the manifest's Platforms map.
        var platformKey = RuntimeInformation.RuntimeIdentifier;

        // 1. Platform-specific archive (RID match)
        if (manifest.Platforms?.TryGetValue(platformKey, out var platformFile) == true && platformFile != null)
        {
            _logger.LogDebug("Selected platform-specific download for RID {Rid}", platformKey);
            return new SelectedUpdateSource
            {
                Type = UpdateSourceType.PlatformSpecific,
                Url = platformFile.Url,
                Checksum = platformFile.Checksum,
                Size = platformFile.Size
            };
        }

        // 2. Differential (if minimum version constraint is satisfied and differential data exists)
        if (manifest.Files?.Differential != null)
        {
            // Eligibility starts as true, so a manifest without MinVersion lets every client use
            // differential; a MinVersion that cannot be parsed turns differential off instead of
            // failing the check.
            bool eligible = true;

            if (!string.IsNullOrEmpty(manifest.MinVersion))
            {
                try
                {
                    var minVersion = _versionComparer.Parse(manifest.MinVersion);
                    // Example: current version 1.4 with MinVersion 1.5 skips differential and
                    // falls through to the full archive or SFX.
                    if (_options.CurrentVersion < minVersion)
                    {
                        _logger.LogDebug(
                            "Current version {Current} is below MinVersion {Min}; skipping differential",
                            _options.CurrentVersion, minVersion);
                        eligible = false;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not parse manifest MinVersion '{Min}'", manifest.MinVersion);
                    eligible = false;
                }
            }

            if (eligible)
            {
                _logger.LogDebug("Selected differential download");
                // A differential source puts the differential manifest URL in both Url and
                // DifferentialManifestUrl and has no checksum or size, because each file is
                // checked on its own later.
                return new SelectedUpdateSource
                {
                    Type = UpdateSourceType.Differential,
                    Url = manifest.Files.Differential.ManifestUrl,
                    DifferentialManifestUrl = manifest.Files.Differential.ManifestUrl
                };
            }
        }

        // 3. Full archive
        if (manifest.Files?.Full != null)
        {
            // The full archive is tried before SFX, so SFX is chosen only when the manifest has no
            // full archive.
            _logger.LogDebug("Selected full archive download");
            return new SelectedUpdateSource
            {
                Type = UpdateSourceType.FullArchive,
                Url = manifest.Files.Full.Url,
                Checksum = manifest.Files.Full.Checksum,
                Size = manifest.Files.Full.Size
            };
        }

        // 4. SFX (Windows only)
        if (manifest.Files?.Sfx != null && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // SFX is offered only on Windows; on other systems, a manifest whose only entry is SFX
            // makes this method return null.
            _logger.LogDebug("Selected SFX download (Windows)");
            return new SelectedUpdateSource
            {
                Type = UpdateSourceType.Sfx,
                Url = manifest.Files.Sfx.Url,
                Checksum = manifest.Files.Sfx.Checksum,
                Size = manifest.Files.Sfx.Size
            };
        }

        return null; // No suitable source found
    }

    /// <summary>
    /// Removes staging directories and partial download files left from previous interrupted runs.
    /// Only removes entries older than <see cref="StaleTempAge"/> to avoid racing a concurrent update.
    /// </summary>
    private void CleanupStaleTempFiles()
    {
        try
        {
            // Every failure in cleanup is logged at debug level and swallowed, so cleanup never
            // stops an update check.
            var tempDir = _platformServices.GetTempDirectory();
            if (!Directory.Exists(tempDir))
                return;

            // With the 24-hour StaleTempAge, a staging directory created at 09:00 UTC the day
            // before is deleted by a check at 09:01 but kept by one at 08:59.
            var cutoff = DateTime.UtcNow - StaleTempAge;

            foreach (var dir in Directory.GetDirectories(tempDir, "staging-*"))
            {
                try
                {
                    // Age is judged by creation time, and each entry has its own try, so one
                    // locked directory does not stop the rest from being removed.
                    if (Directory.GetCreationTimeUtc(dir) < cutoff)
                    {
                        Directory.Delete(dir, recursive: true);
                        _logger.LogDebug("Deleted stale staging directory: {Dir}", dir);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not delete stale staging directory {Dir}", dir);
                }
            }

            // Only files ending in .part at the top level of the temp directory are considered;
            // subdirectories are not searched.
            foreach (var file in Directory.GetFiles(tempDir, "*.part"))
            {
                try
                {
                    if (File.GetCreationTimeUtc(file) < cutoff)
                    {
                        File.Delete(file);
                        _logger.LogDebug("Deleted stale temp file: {File}", file);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not delete stale temp file {File}", file);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Stale temp file cleanup encountered an error");
        }
    }

    /// <summary>
    /// Age threshold shared by both cleanup loops; anything created more recently is left alone.
    /// </summary>
    private static readonly TimeSpan StaleTempAge = TimeSpan.FromHours(24);

    /// <summary>
    /// fullPath must already be absolute and normalised, as the caller makes sure with GetFullPath.
    /// The base gets a trailing separator so a sibling such as staging-ab2 is not treated as inside
    /// staging-ab. The comparison is ordinal and case-sensitive, and the base directory itself does
    /// not count as inside.
    /// </summary>
    private static bool IsPathInsideDirectory(string baseDirectory, string fullPath)
    {
        var basePath = Path.GetFullPath(baseDirectory);
        if (!basePath.EndsWith(Path.DirectorySeparatorChar))
            basePath += Path.DirectorySeparatorChar;
        return fullPath.StartsWith(basePath, StringComparison.Ordinal);
    }

    /// <summary>
    /// Best-effort delete used on the download failure paths; a file that does not exist is
    /// ignored, and errors are only logged at debug level.
    /// </summary>
    private void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not delete file {Path}", path);
        }
    }
}
