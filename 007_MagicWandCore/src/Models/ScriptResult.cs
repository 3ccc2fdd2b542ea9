namespace MagicWand.Core.Models;

public sealed class ScriptResult
{
	public int ExitCode { get; set; }
	/// <summary>
	/// Standard output and error together.
	/// </summary>
	public string Output { get; set; } = "";
}
