/*
 * Computes a file's checksum with a chosen algorithm, checks a file against an expected checksum
 * string, and splits such a string into its algorithm and hex digest.
 */
using MagicWand.Core.Models;

namespace MagicWand.Core.Validation;

public interface IChecksumValidator
{
	Task<string> ComputeChecksumAsync( string filePath, ChecksumAlgorithm algorithm, CancellationToken ct = default );
	Task<bool> ValidateAsync( string filePath, string expectedChecksum, CancellationToken ct = default );
	(ChecksumAlgorithm Algorithm, string Hex) Parse( string checksumString );
}
