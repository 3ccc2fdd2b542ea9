/*
 * Applies a staged update to an install directory in two phases. First it works out the relative
 * paths to copy, the paths to delete, and whether to apply in this process or hand off to a
 * helper. For a differential download it re-fetches the manifest and re-runs the analyzer against
 * the install, and DifferentialApplyStrategy picks the mode. For a full download it lists the
 * staging tree and picks the helper if any existing target file is locked. It then deletes, copies
 * or launches the helper, restores the backup if an in-process copy fails, and runs an optional
 * post-update script.
 */
using MagicWand.Core.Helper;
using MagicWand.Core.Models;
using Microsoft.Extensions.Logging;

namespace MagicWand.Core.Services;

/// <summary>
/// Copies the update's files over the install and removes those a differential update deletes.
/// Files in use are left to the helper process; a failed in-process copy restores the backup.
/// </summary>
internal sealed class UpdateApplier : IUpdateApplier
{
    /// <summary>
    /// Timeout handed to ExecuteScriptAsync for the post-update script.
    /// </summary>
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromMinutes(5);

    private readonly IManifestProvider _manifestProvider;
    private readonly DifferentialAnalyzer _differentialAnalyzer;
    private readonly IBackupService _backupService;
    private readonly IPlatformServices _platformServices;
    private readonly IHelperLauncher _helperLauncher;
    private readonly ILogger<UpdateApplier> _logger;

    public UpdateApplier(
        IManifestProvider manifestProvider,
        DifferentialAnalyzer differentialAnalyzer,
        IBackupService backupService,
        IPlatformServices platformServices,
        IHelperLauncher helperLauncher,
        ILogger<UpdateApplier> logger)
    {
        _manifestProvider = manifestProvider;
        _differentialAnalyzer = differentialAnalyzer;
        _backupService = backupService;
        _platformServices = platformServices;
        _helperLauncher = helperLauncher;
        _logger = logger;
    }

    public async Task<ApplyResult> ApplyAsync(ApplyContext context, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var installDir = context.InstallDirectory;
        var sourceDir = context.StagingDirectory;
        var files = new List<string>();
        // Stays empty for full updates, so the delete loop below does nothing for them.
        IReadOnlyList<DifferentialFileEntry> toDelete = [];
        ApplyMode mode;

        try
        {
            // In this branch sourceDir becomes Download.LocalPath rather than the staging
            // directory, and both the helper config and the script lookup use it.
            if (context.Download.SourceType == UpdateSourceType.Differential)
            {
                // The analysis is made again against the unchanged install to learn deletions and
                // locked files.
                sourceDir = context.Download.LocalPath;
                // A null Source throws here, inside the try, so it ends as a failed ApplyResult
                // rather than an escaping exception.
                var manifest = await _manifestProvider.GetDifferentialManifestAsync(
                    context.Download.Update.Source!.DifferentialManifestUrl!, ct);
                var analysis = await _differentialAnalyzer.AnalyzeAsync(manifest!, installDir, null, ct);
                files.AddRange(analysis.ToDownload.Select(e => e.Path));
                toDelete = analysis.ToDelete;
                mode = DifferentialApplyStrategy.DetermineMode(analysis, installDir, _platformServices);
            }
            else
            {
                // Paths are made relative so each can be combined with both sourceDir and
                // installDir, e.g. staging/bin/app.dll becomes bin/app.dll.
                files.AddRange(Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories)
                    .Select(f => Path.GetRelativePath(sourceDir, f)));
                // Only files that already exist in the install are tested, and a single locked one
                // sends the whole update to the helper.
                mode = files.Any(f => File.Exists(Path.Combine(installDir, f))
                    && _platformServices.IsFileLocked(Path.Combine(installDir, f)))
                    ? ApplyMode.Helper
                    : ApplyMode.InProcess;
            }
        }
        catch (Exception ex)
        {
            // This catch has no filter, so a cancellation during preparation also comes back as a
            // failed result instead of an exception.
            _logger.LogError(ex, "Could not prepare the update for applying");
            return new ApplyResult { Success = false, ErrorMessage = "Apply preparation failed: " + ex.Message };
        }

        progress?.Report(new UpdateProgress { Phase = UpdatePhase.Applying, StatusMessage = "Applying update..." });
        try
        {
            // Deletions run before the mode check, so they happen in this process even when the
            // helper does the copying.
            foreach (var entry in toDelete)
            {
                File.Delete(Path.Combine(installDir, entry.Path));
            }

            // The helper path returns success at once and skips the post-update script below.
            if (mode == ApplyMode.Helper)
                return await LaunchHelperAsync(context, sourceDir, ct);

            foreach (var file in files)
            {
                var target = Path.Combine(installDir, file);
                // Creates any subfolders the update adds; existing folders are left as they are.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A failure partway through leaves the earlier files already overwritten, which is
                // why the catch restores the backup.
                File.Copy(Path.Combine(sourceDir, file), target, overwrite: true);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is filtered out above, so it propagates without a restore. Without a
            // BackupPath, a failed copy leaves the install partly updated.
            _logger.LogError(ex, "Applying the update failed");
            if (context.BackupPath is not null)
                await _backupService.RestoreBackupAsync(context.BackupPath, installDir, progress, ct);
            return new ApplyResult { Success = false, ErrorMessage = "Apply failed: " + ex.Message };
        }

        // The script is looked up in the source directory and run with the install directory
        // passed along.
        var script = Path.Combine(sourceDir, _platformServices.GetAutoexecScriptName());
        if (File.Exists(script))
        {
            progress?.Report(new UpdateProgress { Phase = UpdatePhase.RunningPostScript, StatusMessage = "Running post-update script..." });
            var result = await _platformServices.ExecuteScriptAsync(script, installDir, ScriptTimeout, ct);
            // A nonzero exit code is only logged; the update still reports success.
            if (result.ExitCode != 0)
                _logger.LogWarning("Post-update script exited with {Code}: {Output}", result.ExitCode, result.Output);
        }

        _logger.LogInformation("Update applied to {InstallDir}", installDir);
        return new ApplyResult { Success = true };
    }

    private async Task<ApplyResult> LaunchHelperAsync(ApplyContext context, string sourceDir, CancellationToken ct)
    {
        var options = context.Options;
        // ExecutablePath falls back to this process's path, and RestartArgs falls back to the
        // manifest's LaunchArgs, which can also be null.
        var config = new HelperConfig
        {
            ParentPid = Environment.ProcessId,
            StagingDir = sourceDir,
            InstallDir = context.InstallDirectory,
            ExecutablePath = options.ExecutablePath ?? Environment.ProcessPath,
            RestartArgs = options.RestartArgs ?? context.Download.Update.OriginalManifest?.LaunchArgs,
            WaitTimeoutSeconds = options.Helper.WaitTimeoutSeconds,
            RestartAfterUpdate = options.Helper.RestartAfterUpdate,
            BackupPath = context.BackupPath,
            LogFilePath = Path.Combine(_platformServices.GetTempDirectory(), "helper.log")
        };

        _logger.LogInformation("Files are in use; handing the update to the helper process");
        // Success here means only that the launch completed; whatever the helper does afterwards
        // is not seen.
        await _helperLauncher.LaunchHelperAsync(config, ct);
        return new ApplyResult { Success = true };
    }
}
