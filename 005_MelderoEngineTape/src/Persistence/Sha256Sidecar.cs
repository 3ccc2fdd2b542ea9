using System.Security.Cryptography;

namespace Meldero.Engine.Tape.Persistence;

/// <summary>
/// Hex-encoded SHA-256 integrity sidecar for a <c>.cast</c> file. The sidecar
/// is a small text file beside the capture payload
/// (<c>&lt;session&gt;.cast.sha256</c>).
/// </summary>
public static class Sha256Sidecar
{
    /// <summary>Sidecar path for a given .cast path.</summary>
    public static string PathFor(string castPath) => castPath + ".sha256";

    /// <summary>Hex-encoded SHA-256 digest (lowercase) of the file contents.</summary>
    public static string ComputeHex(string castPath)
    {
        // ReadWrite sharing lets the hash be taken while the append writer holds the file open.
        using var stream = File.Open(castPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Writes (or overwrites) the sidecar for <paramref name="castPath"/>.
    /// </summary>
    public static void Write(string castPath)
    {
        var sidecar = PathFor(castPath);
        var tempPath = sidecar + ".tmp";
        // The digest covers the file as of this read; appends after it leave the sidecar stale
        // until the next refresh.
        var digest = ComputeHex(castPath);
        File.WriteAllText(tempPath, digest);
        // Writing to a temp file then moving over the old one means readers never see a
        // half-written digest.
        File.Move(tempPath, sidecar, overwrite: true);
    }

    /// <summary>
    /// Validates the sidecar against the current contents of the .cast file.
    /// Returns <see langword="null"/> when no sidecar is present, otherwise
    /// whether the recorded digest still matches.
    /// </summary>
    public static bool? Validate(string castPath)
    {
        var sidecar = PathFor(castPath);
        if (!File.Exists(sidecar))
        {
            return null;
        }

        var recorded = File.ReadAllText(sidecar).Trim();
        var actual = ComputeHex(castPath);
        // Case is ignored so an uppercase hex digest still validates against the lowercase one
        // written here.
        return string.Equals(recorded, actual, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies the update-interval policy: returns <see langword="true"/> when
    /// the sidecar is due a refresh after <paramref name="recordsSinceLastUpdate"/>
    /// new records.
    /// </summary>
    public static bool ShouldUpdate(int recordsSinceLastUpdate, int interval)
        => interval > 0 && recordsSinceLastUpdate >= interval;
}
