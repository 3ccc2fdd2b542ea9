using Meldero.Engine.Tape.Session;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Tape.Persistence;

/// <summary>
/// The kind-routing step for a <c>.cast</c> record: reads the
/// <c>kind</c> discriminator, constructs the matching concrete
/// <see cref="CastRecord"/> subtype, and lets the serializer fill it. The
/// converter declines to write, so default serialisation carries the
/// kind field.
/// </summary>
public sealed class CastRecordJsonConverter : JsonConverter<CastRecord>
{
    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, CastRecord value, JsonSerializer serializer)
        => throw new NotSupportedException("CanWrite is false; default serialisation emits the kind.");

    public override CastRecord ReadJson(
        JsonReader reader,
        Type objectType,
        CastRecord existingValue,
        bool hasExistingValue,
        JsonSerializer serializer)
    {
        // Records are never null on the wire; a literal null line fails here and replay reports it
        // as a malformed record.
        if (reader.TokenType == JsonToken.Null)
        {
            throw new JsonSerializationException("A .cast record cannot be null.");
        }

        // Keep date-shaped string values exact.
        reader.DateParseHandling = DateParseHandling.None;

        // Loading the whole object first lets the discriminator be read wherever it sits, before
        // any subtype exists.
        var obj = JObject.Load(reader);
        var kind = obj["kind"]?.Value<string>()
            ?? throw new JsonSerializationException("Missing 'kind' discriminator on a .cast record.");

        // Entry kinds share one subtype; KindRaw is set before Populate so the discriminator
        // string survives even if the JSON omits it.
        CastRecord target = kind switch
        {
            "meta" => new TapeMetaRecord(),
            "edit" => new TapeEditRecord(),
            "delete" => new TapeDeleteRecord(),
            "close" => new TapeCloseRecord(),
            "result" or "input" or "error" or "annotation"
                => new TapeEntryRecord { KindRaw = kind },
            _ => throw new JsonSerializationException($"Unknown .cast record kind '{kind}'."),
        };

        // Populate fills the preconstructed instance, so this converter is not re-entered for the
        // same object and cannot recurse.
        using var subReader = obj.CreateReader();
        serializer.Populate(subReader, target);
        return target;
    }
}
