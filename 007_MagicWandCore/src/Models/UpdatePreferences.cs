/*
 * Stored user choices for update prompts: a skipped version, a remind-after time and the last
 * check time, each under a camelCase JSON key.
 */
using MagicWand.Core.Configuration;
using Newtonsoft.Json;

namespace MagicWand.Core.Models;

/// <summary>
/// User preferences for update behavior.
/// </summary>
public sealed class UpdatePreferences
{
	[JsonProperty( "skippedVersion" )]
	public string? SkippedVersion { get; set; }

	[JsonProperty( "remindAfter" )]
	public DateTimeOffset? RemindAfter { get; set; }

	[JsonProperty( "lastCheckTime" )]
	public DateTimeOffset? LastCheckTime { get; set; }
}
