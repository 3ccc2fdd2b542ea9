/*
 * Backup operations on the install directory: create a backup, restore one from an archive path,
 * list existing backups, and rotate them. Create and restore take a progress reporter.
 */
using MagicWand.Core.Models;

namespace MagicWand.Core.Services;

public interface IBackupService
{
	Task<string> CreateBackupAsync( string installDirectory, IProgress<UpdateProgress>? progress, CancellationToken ct );
	Task RestoreBackupAsync( string backupArchivePath, string installDirectory, IProgress<UpdateProgress>? progress, CancellationToken ct );
	Task<IReadOnlyList<BackupInfo>> GetBackupsAsync( CancellationToken ct = default );
	Task RotateBackupsAsync( CancellationToken ct = default );
}
