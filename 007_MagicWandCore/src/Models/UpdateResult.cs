/*
 * Result of CheckDownloadAndApplyAsync: the check status, an optional apply result and error text.
 */
namespace MagicWand.Core.Models;

public sealed class UpdateResult
{
	public UpdateCheckStatus CheckStatus { get; set; }
	public ApplyResult? ApplyResult { get; set; }
	public string? ErrorMessage { get; set; }
}
