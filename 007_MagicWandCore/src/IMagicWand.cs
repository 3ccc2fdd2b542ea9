/*
 * Public updater contract: check for an update, download it, apply the downloaded result, or run
 * all three in one call, and roll back with an optional backup archive path.
 */
using MagicWand.Core.Models;

namespace MagicWand.Core;

public interface IMagicWand
{
    Task<UpdateCheckResult> CheckForUpdateAsync( CancellationToken ct = default );
    Task<DownloadResult> DownloadUpdateAsync( UpdateInfo update, IProgress<UpdateProgress>? progress = null, CancellationToken ct = default );
    Task<ApplyResult> ApplyUpdateAsync( DownloadedUpdate update, IProgress<UpdateProgress>? progress = null, CancellationToken ct = default );
    Task<UpdateResult> CheckDownloadAndApplyAsync( IProgress<UpdateProgress>? progress = null, CancellationToken ct = default );
    Task<RollbackResult> RollbackAsync( string? backupArchivePath = null, CancellationToken ct = default );
}
