/*
 * Kinds of update payload: full archive, per-platform file, differential set, or SFX.
 */
namespace MagicWand.Core.Models;

public enum UpdateSourceType
{
	FullArchive,
	PlatformSpecific,
	Differential,
	Sfx
}
