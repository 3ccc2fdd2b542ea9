namespace MagicWand.Core.Models;

/// <summary>
/// Outcome of a check; Update is set only when Status is UpdateAvailable.
/// </summary>
public sealed class UpdateCheckResult
{
	public UpdateCheckStatus Status { get; set; }
	public UpdateInfo? Update { get; set; }
	public string? ErrorMessage { get; set; }
}
