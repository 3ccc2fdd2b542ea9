using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace MagicWand.Core.Models;

/// <summary>
/// Action to perform on a file during differential update.
/// </summary>
[JsonConverter( typeof( StringEnumConverter ), typeof( CamelCaseNamingStrategy ) )]
public enum FileAction
{
	/// <summary>
	/// Serialized as camelCase strings: "update", "add" or "delete".
	/// </summary>
	Update,
	Add,
	Delete
}
