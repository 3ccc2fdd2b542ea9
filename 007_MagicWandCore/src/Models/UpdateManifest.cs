/*
 * JSON shape of the update manifest, mapped by Newtonsoft to fixed camelCase keys. Versions are
 * kept as strings, so any comparison must parse them first. When a key is absent, the property
 * keeps its default: an empty Version, false for Mandatory, zero for ManifestVersion, and null for
 * everything else.
 */
using Newtonsoft.Json;

namespace MagicWand.Core.Models;

/// <summary>
/// JSON manifest describing available updates.
/// </summary>
public sealed class UpdateManifest
{
	[JsonProperty( "manifestVersion" )]
	public int ManifestVersion { get; set; }

	[JsonProperty( "version" )]
	public string Version { get; set; } = "";

	[JsonProperty( "releaseDate" )]
	public DateTimeOffset? ReleaseDate { get; set; }

	[JsonProperty( "changelog" )]
	public string? Changelog { get; set; }

	[JsonProperty( "changelogUrl" )]
	public string? ChangelogUrl { get; set; }

	[JsonProperty( "mandatory" )]
	public bool Mandatory { get; set; }

	[JsonProperty( "minVersion" )]
	public string? MinVersion { get; set; }

	[JsonProperty( "files" )]
	public UpdateFiles? Files { get; set; }

	[JsonProperty( "platforms" )]
	public Dictionary<string, PlatformFile>? Platforms { get; set; }

	[JsonProperty( "launchArgs" )]
	public string? LaunchArgs { get; set; }
}
