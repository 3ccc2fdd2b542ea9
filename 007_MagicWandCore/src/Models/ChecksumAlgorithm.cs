/*
 * SHA-2 variants used for checksums; Sha256 is the zero value and so the default.
 */
namespace MagicWand.Core.Models;

public enum ChecksumAlgorithm
{
	Sha256,
	Sha384,
	Sha512
}
