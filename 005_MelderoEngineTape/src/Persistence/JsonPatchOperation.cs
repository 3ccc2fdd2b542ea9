using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Meldero.Build;
namespace Meldero.Engine.Tape.Persistence;

/// <summary>
/// One RFC 6902 JSON-Patch operation. Serialises to standard RFC 6902 shape
/// (<c>op</c>, <c>path</c>, optional <c>value</c>/<c>from</c>).
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed class JsonPatchOperation
{
    /// <summary>
    /// Op is not validated here; an unknown name only fails when applied.
    /// </summary>
    public JsonPatchOperation(string op, string path, JToken? value, string? from = null)
    {
        this.Op = op;
        this.Path = path;
        this.Value = value;
        this.From = from;
    }

    /// <summary>RFC 6902 operation name: add / remove / replace / move / copy / test.</summary>
    [JsonProperty("op")]
    public string Op { get; }

    /// <summary>JSON-Pointer target path.</summary>
    [JsonProperty("path")]
    public string Path { get; }

    /// <summary>Operation value, where applicable.</summary>
    [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
    public JToken? Value { get; }

    /// <summary>Source JSON-Pointer path for <c>move</c>/<c>copy</c>.</summary>
    [JsonProperty("from", NullValueHandling = NullValueHandling.Ignore)]
    public string? From { get; }
}
