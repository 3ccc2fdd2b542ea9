/*
 * Helper-process settings, defaulting to a 60-second wait timeout and restarting after an update.
 */
namespace MagicWand.Core.Configuration;

public sealed class HelperOptions
{
	public int WaitTimeoutSeconds { get; set; } = 60;
	public bool RestartAfterUpdate { get; set; } = true;
}
