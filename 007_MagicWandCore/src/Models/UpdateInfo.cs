/*
 * Describes one available update: its version, release details and mandatory flag, plus links back
 * to the manifest and the selected download source.
 */
namespace MagicWand.Core.Models;

public sealed class UpdateInfo
{
	public Version Version { get; set; } = new();
	public DateTimeOffset? ReleaseDate { get; set; }
	public string? Changelog { get; set; }
	public string? ChangelogUrl { get; set; }
	public bool Mandatory { get; set; }
	public UpdateManifest? OriginalManifest { get; set; }
	public SelectedUpdateSource? Source { get; set; }
}
