using Meldero.Engine.Leibniz;

using Newtonsoft.Json;

namespace Meldero.Engine.Tape.Persistence;

/// <summary>
/// A nullable <see cref="Value"/> converter: a <c>null</c> payload reads back
/// as <see langword="null"/>; every other payload is handled by
/// <see cref="ValueJsonConverter"/>.
/// </summary>
public sealed class NullableValueJsonConverter : JsonConverter<Value?>
{
    private static readonly ValueJsonConverter Inner = new();

    public override void WriteJson(JsonWriter writer, Value? value, JsonSerializer serializer)
    {
        if (value is null)
        {
            writer.WriteNull();
            return;
        }

        // The underlying value is unwrapped and passed through, so non-null output matches
        // ValueJsonConverter exactly.
        Inner.WriteJson(writer, value.Value, serializer);
    }

    public override Value? ReadJson(
        JsonReader reader,
        Type objectType,
        Value? existingValue,
        bool hasExistingValue,
        JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        return Inner.ReadJson(reader, typeof(Value), default, false, serializer);
    }
}
