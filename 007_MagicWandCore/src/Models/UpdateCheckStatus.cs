/*
 * Outcomes of an update check, ranging from no update available to network, manifest or general
 * errors.
 */
namespace MagicWand.Core.Models;

public enum UpdateCheckStatus
{
	NoUpdateAvailable,
	UpdateAvailable,
	Skipped,
	RemindLater,
	NetworkError,
	ManifestError,
	Error
}
