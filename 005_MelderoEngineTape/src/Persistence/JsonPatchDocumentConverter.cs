/*
 * Reads and writes a JsonPatchDocument as a bare JSON array of operation objects. Reading builds
 * each operation from op, path, from and value and ignores any other members.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Tape.Persistence;

/// <summary>
/// <see cref="JsonConverter{T}"/> for <see cref="JsonPatchDocument"/>: a JSON
/// array of RFC 6902 operation objects.
/// </summary>
internal sealed class JsonPatchDocumentConverter : JsonConverter<JsonPatchDocument>
{
    public override void WriteJson(JsonWriter writer, JsonPatchDocument? value, JsonSerializer serializer)
    {
        writer.WriteStartArray();
        // A null document writes as an empty array, which reads back as an empty document.
        if (value is not null)
        {
            foreach (var op in value.Operations)
            {
                serializer.Serialize(writer, op);
            }
        }
        writer.WriteEndArray();
    }

    public override JsonPatchDocument ReadJson(
        JsonReader reader,
        Type objectType,
        JsonPatchDocument? existingValue,
        bool hasExistingValue,
        JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return new JsonPatchDocument();
        }

        var array = JArray.Load(reader);
        var document = new JsonPatchDocument();
        foreach (var token in array)
        {
            if (token is not JObject opObj)
            {
                throw new JsonPatchException("A JSON-Patch operation must be an object.");
            }
            // A JSON null for op or path counts as missing.
            var op = opObj["op"]?.Value<string>()
                ?? throw new JsonPatchException("A JSON-Patch operation is missing 'op'.");
            var path = opObj["path"]?.Value<string>()
                ?? throw new JsonPatchException("A JSON-Patch operation is missing 'path'.");
            var from = opObj["from"]?.Value<string>();
            // A missing value stays null, but an explicit JSON null becomes a null-typed token,
            // which ops that need a value accept.
            var value = opObj["value"];
            document.Operations.Add(new JsonPatchOperation(op, path, value, from));
        }

        return document;
    }
}
