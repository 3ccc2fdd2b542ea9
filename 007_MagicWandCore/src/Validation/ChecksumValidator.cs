/*
 * Hashes files with SHA-256, SHA-384 or SHA-512 and checks them against expected values written as
 * algorithm:hex. ValidateAsync parses the expected string with Parse, hashes the file with
 * ComputeChecksumAsync and compares the two case-insensitively. ComputeChecksumAsync is also
 * called directly, and then yields bare hex.
 */
using System.Security.Cryptography;
using MagicWand.Core.Models;

namespace MagicWand.Core.Validation;

internal sealed class ChecksumValidator : IChecksumValidator
{
    public async Task<string> ComputeChecksumAsync(
        string filePath,
        ChecksumAlgorithm algorithm,
        CancellationToken ct)
    {
        // FileShare.Read lets other readers open the file during hashing, but the open fails if
        // another handle already has it open for writing.
        await using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            useAsync: true);

        using HashAlgorithm hasher = algorithm switch
        {
            ChecksumAlgorithm.Sha256 => SHA256.Create(),
            ChecksumAlgorithm.Sha384 => SHA384.Create(),
            ChecksumAlgorithm.Sha512 => SHA512.Create(),
            _ => throw new ArgumentOutOfRangeException(nameof(algorithm))
        };

        var buffer = new byte[4096];
        int bytesRead;
        // Reads in 4096-byte chunks, so memory use stays fixed whatever the file size.
        while ((bytesRead = await stream.ReadAsync(buffer, ct)) > 0)
        {
            hasher.TransformBlock(buffer, 0, bytesRead, null, 0);
        }
        // The empty final block completes the hash so that Hash is populated.
        hasher.TransformFinalBlock([], 0, 0);

        // Lowercase hex: 32 SHA-256 bytes give 64 characters.
        return Convert.ToHexString(hasher.Hash!).ToLowerInvariant();
    }

    public async Task<bool> ValidateAsync(
        string filePath,
        string expectedChecksum,
        CancellationToken ct)
    {
        var (algorithm, expectedHash) = Parse(expectedChecksum);
        var computedHash = await ComputeChecksumAsync(filePath, algorithm, ct);
        return computedHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits at the first colon, and the algorithm part is case-insensitive. MD5 and SHA-1 get
    /// their own messages but are rejected like any unknown name. Only the hex length is checked:
    /// sha256:abc has 3 characters, not 64, and throws FormatException.
    /// </summary>
    public (ChecksumAlgorithm Algorithm, string Hex) Parse(string checksumString)
    {
        var separatorIndex = checksumString.IndexOf(':');
        if (separatorIndex < 0)
        {
            throw new FormatException(
                $"Invalid checksum format: '{checksumString}'. Expected 'algorithm:hexvalue'.");
        }

        var algorithmStr = checksumString[..separatorIndex].ToLowerInvariant();
        var hashHex = checksumString[(separatorIndex + 1)..];

        var algorithm = algorithmStr switch
        {
            "sha256" => ChecksumAlgorithm.Sha256,
            "sha384" => ChecksumAlgorithm.Sha384,
            "sha512" => ChecksumAlgorithm.Sha512,
            "md5" => throw new NotSupportedException("MD5 is not supported. Use SHA-256 or stronger."),
            "sha1" => throw new NotSupportedException("SHA-1 is not supported. Use SHA-256 or stronger."),
            _ => throw new NotSupportedException($"Unsupported checksum algorithm: '{algorithmStr}'.")
        };

        var expectedLength = algorithm switch
        {
            ChecksumAlgorithm.Sha256 => 64,
            ChecksumAlgorithm.Sha384 => 96,
            ChecksumAlgorithm.Sha512 => 128,
            _ => throw new ArgumentOutOfRangeException()
        };

        if (hashHex.Length != expectedLength)
        {
            throw new FormatException(
                $"Invalid {algorithmStr} hash length: expected {expectedLength} hex chars, got {hashHex.Length}.");
        }

        return (algorithm, hashHex);
    }
}
