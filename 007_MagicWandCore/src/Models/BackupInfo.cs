namespace MagicWand.Core.Models;

/// <summary>
/// One backup archive, as listed from its file name.
/// </summary>
public sealed class BackupInfo
{
	public string FilePath { get; set; } = "";
	public string Version { get; set; } = "";
	public DateTimeOffset CreatedAt { get; set; }
	public long FileSize { get; set; }
}
