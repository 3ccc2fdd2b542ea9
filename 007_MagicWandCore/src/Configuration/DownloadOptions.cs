/*
 * Download settings with defaults: three retries, a two-second initial retry delay, differential
 * parallelism of four, and resumable downloads on.
 */
namespace MagicWand.Core.Configuration;

public sealed class DownloadOptions
{
	public string? TempDirectory { get; set; }
	public int MaxRetries { get; set; } = 3;
	public TimeSpan InitialRetryDelay { get; set; } = TimeSpan.FromSeconds( 2 );
	public int DifferentialParallelism { get; set; } = 4;
	public bool EnableResumeableDownloads { get; set; } = true;
}
