using Newtonsoft.Json;

namespace MagicWand.Core.Models;

/// <summary>
/// Per-file listing of a differential update; entry checksums are plain hex in ChecksumAlgorithm.
/// </summary>
public sealed class DifferentialManifest
{
	[JsonProperty( "baseUrl" )]
	public string BaseUrl { get; set; } = "";

	[JsonProperty( "checksumAlgorithm" )]
	public string ChecksumAlgorithm { get; set; } = "sha256";

	[JsonProperty( "files" )]
	public List<DifferentialFileEntry> Files { get; set; } = new();
}

public sealed class DifferentialFileEntry
{
	/// <summary>
	/// Relative to the install directory.
	/// </summary>
	[JsonProperty( "path" )]
	public string Path { get; set; } = "";

	/// <summary>
	/// Absolute, or relative to the manifest's BaseUrl.
	/// </summary>
	[JsonProperty( "url" )]
	public string? Url { get; set; }

	[JsonProperty( "checksum" )]
	public string? Checksum { get; set; }

	[JsonProperty( "compressedSize" )]
	public long CompressedSize { get; set; }

	[JsonProperty( "action" )]
	public FileAction Action { get; set; }
}
