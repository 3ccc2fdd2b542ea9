namespace Meldero.Engine.Tape.Session;

using System;
using Newtonsoft.Json;

/// <summary>
/// Stable identity of one tape entry (and of a reactive-graph node). Written to JSON as a string.
/// </summary>
[JsonConverter(typeof(TapeEntryIdJsonConverter))]
public readonly record struct TapeEntryId(Guid Value)
{
    public static TapeEntryId New() => new(Guid.NewGuid());

    public override string ToString() => Value.ToString();
}

/// <summary>Reads and writes a <see cref="TapeEntryId"/> as its Guid string.</summary>
public sealed class TapeEntryIdJsonConverter : JsonConverter<TapeEntryId>
{
    public override void WriteJson(JsonWriter writer, TapeEntryId value, JsonSerializer serializer)
        => writer.WriteValue(value.ToString());

    public override TapeEntryId ReadJson(JsonReader reader, Type objectType, TapeEntryId existingValue, bool hasExistingValue, JsonSerializer serializer)
        => new(Guid.Parse((string)reader.Value!));
}
