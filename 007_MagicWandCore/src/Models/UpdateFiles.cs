using Newtonsoft.Json;

namespace MagicWand.Core.Models;

/// <summary>
/// The manifest's "files" block: a full archive, a differential manifest and a Windows SFX.
/// </summary>
public sealed class UpdateFiles
{
	[JsonProperty( "full" )]
	public PlatformFile? Full { get; set; }

	[JsonProperty( "differential" )]
	public DifferentialSource? Differential { get; set; }

	[JsonProperty( "sfx" )]
	public PlatformFile? Sfx { get; set; }
}

/// <summary>
/// One downloadable package.
/// </summary>
public sealed class PlatformFile
{
	[JsonProperty( "url" )]
	public string Url { get; set; } = "";

	[JsonProperty( "checksum" )]
	public string? Checksum { get; set; }

	[JsonProperty( "size" )]
	public long? Size { get; set; }
}

public sealed class DifferentialSource
{
	/// <summary>
	/// May be relative to the update manifest's URL.
	/// </summary>
	[JsonProperty( "manifestUrl" )]
	public string ManifestUrl { get; set; } = "";
}
