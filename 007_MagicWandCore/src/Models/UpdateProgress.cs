/*
 * Snapshot sent to progress callbacks: the current phase, a percentage, byte counts, the current
 * file and a status message.
 */
namespace MagicWand.Core.Models;

public sealed class UpdateProgress
{
	public UpdatePhase Phase { get; set; }
	public double PercentComplete { get; set; }
	public long BytesDownloaded { get; set; }
	public long TotalBytes { get; set; }
	public string? CurrentFile { get; set; }
	public string? StatusMessage { get; set; }
}
