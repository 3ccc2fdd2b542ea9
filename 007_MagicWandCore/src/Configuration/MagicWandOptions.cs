using MagicWand.Core.Models;

namespace MagicWand.Core.Configuration;

public sealed class MagicWandOptions
{
	public string ManifestUrl { get; set; } = "";
	public Version CurrentVersion { get; set; } = new( 0, 0, 0, 0 );
	public string InstallDirectory { get; set; } = AppContext.BaseDirectory;
	public string? ExecutablePath { get; set; } = null;
	public bool AllowInsecureHttp { get; set; } = false;
	public string? RestartArgs { get; set; } = null;
	/// <summary>
	/// This property has no initializer, so it defaults to Sha256, the enum's zero member.
	/// </summary>
	public ChecksumAlgorithm PreferredChecksumAlgorithm { get; set; }
	public BackupOptions Backup { get; set; } = new();
	public DownloadOptions Download { get; set; } = new();
	public HelperOptions Helper { get; set; } = new();
	public AuthenticationOptions Authentication { get; set; } = new();
	public CodeSigningOptions? CodeSigning { get; set; } = null;
}
