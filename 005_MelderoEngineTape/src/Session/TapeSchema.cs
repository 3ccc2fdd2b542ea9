namespace Meldero.Engine.Tape.Session;

using System;
using System.Globalization;

/// <summary>
/// Schema version constants and compatibility checks.
/// Per persistence_format.md, schemaVersion follows MAJOR.MINOR; loaders refuse
/// higher-major files and accept higher-minor files with a warning.
/// </summary>
public static class TapeSchema
{
    /// <summary>The schema version this build emits and natively reads.</summary>
    public const string CurrentVersion = "1.0";

    public static (int Major, int Minor) Parse(string version)
    {
        // A null, empty or whitespace-only version throws an ArgumentException before any split is
        // attempted.
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        var parts = version.Split('.');
        // NumberStyles.None rejects signs and surrounding spaces. For example, "1.0" gives (1, 0),
        // "01.2" gives (1, 2), and "1.0.1", "1", " 1.0" and "-1.0" all throw. A component too
        // large for int makes TryParse fail, which also throws FormatException.
        if (parts.Length != 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor))
        {
            throw new FormatException($"Malformed schema version '{version}' (expected 'X.Y').");
        }
        return (major, minor);
    }

    /// <summary>
    /// Compares a file's schema version against <see cref="CurrentVersion"/>.
    /// </summary>
    public static SchemaCompatibility Compare(string fileVersion)
    {
        var (fileMajor, fileMinor) = Parse(fileVersion);
        // CurrentVersion is parsed on every call. Breaking its format would make every Compare
        // throw.
        var (currentMajor, currentMinor) = Parse(CurrentVersion);

        // Major is checked before minor. With current 1.0, "2.0" is refused, "0.9" migrates
        // forward, "1.3" is accepted with a warning, and "1.0" is accepted. Swapping the order
        // would let "2.0" slip through the minor check.
        if (fileMajor > currentMajor) return SchemaCompatibility.RefuseHigherMajor;
        if (fileMajor < currentMajor) return SchemaCompatibility.MigrateForward;
        if (fileMinor > currentMinor) return SchemaCompatibility.AcceptWithWarningHigherMinor;
        return SchemaCompatibility.Accept;
    }
}
