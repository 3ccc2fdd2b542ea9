using MagicWand.Core.Configuration;

namespace MagicWand.Core.Models;

public sealed class ApplyResult
{
	public bool Success { get; set; }
	public string? ErrorMessage { get; set; }
}

/// <summary>
/// StagingDirectory holds the extracted archive; it is empty for a differential update, whose
/// files sit in Download.LocalPath.
/// </summary>
public sealed class ApplyContext
{
	public DownloadedUpdate Download { get; set; } = new();
	public string StagingDirectory { get; set; } = "";
	public string InstallDirectory { get; set; } = "";
	public string? BackupPath { get; set; }
	public MagicWandOptions Options { get; set; } = new();
}

public sealed class RollbackResult
{
	public bool Success { get; set; }
	public string? RestoredFromBackup { get; set; }
	public string? ErrorMessage { get; set; }
}
