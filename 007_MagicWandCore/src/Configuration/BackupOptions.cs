namespace MagicWand.Core.Configuration;

public sealed class BackupOptions
{
	public bool Enabled { get; set; } = true;
	public string? BackupDirectory { get; set; }
	/// <summary>
	/// Caps how many backup archives are kept once old ones are rotated out.
	/// </summary>
	public int MaxBackups { get; set; } = 3;
	/// <summary>
	/// Paths matching these glob patterns are left out of the backup.
	/// </summary>
	public List<string> ExcludePatterns { get; set; } = new() { "logs/**", "cache/**" };
	public string? SevenZipExecutablePath { get; set; }
}
