namespace MagicWand.Core.Models;

/// <summary>
/// The one download the check picked from the manifest.
/// </summary>
public sealed class SelectedUpdateSource
{
	public UpdateSourceType Type { get; set; }
	public string Url { get; set; } = "";
	/// <summary>
	/// "algorithm:hex", as IChecksumValidator.ValidateAsync takes it.
	/// </summary>
	public string? Checksum { get; set; }
	public long? Size { get; set; }
	public string? DifferentialManifestUrl { get; set; }
}
