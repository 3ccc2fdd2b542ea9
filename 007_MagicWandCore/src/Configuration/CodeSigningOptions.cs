/*
 * Holds a flag and an expected subject name for checking the SFX signature.
 */
namespace MagicWand.Core.Configuration;

public sealed class CodeSigningOptions
{
	public bool VerifySfxSignature { get; set; }
	public string? ExpectedSubjectName { get; set; }
}
