/*
 * Stages reported through UpdateProgress, listed from checking through to restarting.
 */
namespace MagicWand.Core.Models;

public enum UpdatePhase
{
	Checking,
	Downloading,
	Validating,
	BackingUp,
	Extracting,
	Applying,
	RunningPostScript,
	Restarting
}
