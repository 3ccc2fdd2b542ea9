using System.Security.Cryptography;

namespace Meldero.Desktop.SecretStores;

/// <summary>CurrentUser-scoped data-protection seam: ProtectedData.Protect/Unprotect
/// (Windows DPAPI).</summary>
public interface IDpapiProtector
{
    /// <summary>
    /// Ciphertext opens only for the same Windows user under CurrentUser scope.
    /// </summary>
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] ciphertext);
}
