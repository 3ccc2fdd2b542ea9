/*
 * Parses version strings into Version objects and compares two version strings, returning an int.
 */
namespace MagicWand.Core.Services;

public interface IVersionComparer
{
	int Compare( string versionA, string versionB );
	Version Parse( string version );
}
