using System.Security.Cryptography;
using System.Text;

namespace MagicWand.Core.Services;

/// <summary>
/// Holds an exclusive lock file per install directory, kept in the temp folder so backups of the
/// install do not trip over it.
/// </summary>
internal sealed class UpdateLock : IDisposable
{
    private readonly FileStream _stream;

    private UpdateLock(FileStream stream)
    {
        _stream = stream;
    }

    /// <summary>
    /// Returns null while another operation holds the lock for the same directory.
    /// </summary>
    public static UpdateLock? TryAcquire(string installDirectory)
    {
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(installDirectory))))[..16];
        var lockDir = Path.Combine(Path.GetTempPath(), "MagicWand", "locks");
        Directory.CreateDirectory(lockDir);
        try
        {
            return new UpdateLock(new FileStream(Path.Combine(lockDir, key + ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose));
        }
        catch (IOException)
        {
            return null;
        }
    }

    public void Dispose() => _stream.Dispose();
}
