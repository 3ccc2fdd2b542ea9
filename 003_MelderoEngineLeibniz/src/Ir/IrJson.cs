using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Leibniz.Ir;

/// <summary>
/// Reads an IR node by its "kind" discriminator: constructs the concrete subtype whose Kind
/// matches, then lets the serializer fill it. Writing is left to default serialisation, which
/// emits the kind.
/// </summary>
public abstract class IrKindConverter<T> : JsonConverter<T> where T : class
{
    // Every concrete subtype in this assembly, keyed by the Kind its instances report.
    private static readonly Dictionary<string, Type> Kinds = typeof(T).Assembly.GetTypes()
        .Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) is not null)
        .ToDictionary(t => (string)t.GetProperty("Kind")!.GetValue(Activator.CreateInstance(t))!, StringComparer.Ordinal);

    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, T? value, JsonSerializer serializer)
        => throw new NotSupportedException("CanWrite is false; default serialisation emits the kind.");

    public override T? ReadJson(JsonReader reader, Type objectType, T? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        // Keep date-shaped literal text exact.
        reader.DateParseHandling = DateParseHandling.None;
        var obj = JObject.Load(reader);
        var kind = obj["kind"]?.Value<string>()
            ?? throw new JsonSerializationException($"Missing 'kind' discriminator on a {typeof(T).Name}.");
        if (!Kinds.TryGetValue(kind, out var type) || !objectType.IsAssignableFrom(type))
        {
            throw new JsonSerializationException($"Unknown {typeof(T).Name} kind '{kind}'.");
        }

        var target = (T)Activator.CreateInstance(type)!;
        using var subReader = obj.CreateReader();
        serializer.Populate(subReader, target);
        return target;
    }
}

public sealed class IrDocumentConverter : IrKindConverter<IrDocument>
{
}

public sealed class IrExpressionConverter : IrKindConverter<IrExpression>
{
}

public sealed class IrStatementConverter : IrKindConverter<IrStatement>
{
}

/// <summary>Shared Newtonsoft settings and helpers for IR JSON.</summary>
public static class IrJson
{
    public static JsonSerializerSettings CreateSettings() => new()
    {
        DateParseHandling = DateParseHandling.None,
    };

    public static string Serialize(object value) => JsonConvert.SerializeObject(value, CreateSettings());

    public static T? Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, CreateSettings());
}
