/*
 * Chooses whether an update is applied inside this process or by the helper.
 */
namespace MagicWand.Core.Services;

internal enum ApplyMode
{
	InProcess,
	Helper
}
