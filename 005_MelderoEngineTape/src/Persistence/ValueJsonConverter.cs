/*
 * Serializes the engine's Value type to and from a JSON envelope made of a kind tag, a "v" payload
 * and an optional provenance object. WriteJson picks a payload layout for each kind. Numbers,
 * dates and durations are written as invariant-culture strings, complex numbers and matrices as
 * small objects, and bags as arrays of nested envelopes. ReadJson loads the envelope into a
 * JObject, parses the kind case-sensitively and rebuilds the value with the matching factory,
 * recursing through ReadBag for bags. Provenance is written only when it differs from
 * Provenance.None and is read back with defaults for absent fields. A malformed envelope raises
 * JsonSerializationException.
 */
using System.Globalization;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Numeric;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Numerics;

namespace Meldero.Engine.Tape.Persistence;

/// <summary>
/// JSON handler for <see cref="Value"/> (the driver-model envelope in decisions.md) wrapping every Leibniz value kind with
/// no default table. See the Value-JSON round-trip table in persistence-layer-plan.md, Module 3.
/// </summary>
public sealed class ValueJsonConverter : JsonConverter<Value>
{
    private const string KindProp = "kind";
    private const string PayloadProp = "v";
    private const string ProvenanceProp = "provenance";
    private const string ProvSourceProp = "source";
    private const string ProvStaleProp = "staleCache";

    public override void WriteJson(JsonWriter writer, Value value, JsonSerializer serializer)
    {
        // Every Value is '{ "kind": "<ValueKind>", "v": <payload> }', omitting the payload iff the kind is Missing.
        writer.WriteStartObject();

        writer.WritePropertyName(KindProp);
        // The enum name is the tag on disk; ReadJson parses it back case-sensitively, so renaming
        // a ValueKind member stops files that are already written from loading.
        writer.WriteValue(value.Kind.ToString());

        switch (value.Kind)
        {
            case ValueKind.Decimal:
                // Numeric payloads are written as strings, so the exact digits are stored rather
                // than a JSON number that a reader could parse into a double; e.g. 0.1m is written
                // as "0.1".
                WritePayload(writer, value.AsDecimal.ToString(CultureInfo.InvariantCulture));
                break;
            case ValueKind.BigInteger:
                // The "R" format writes every digit of the integer, and ReadJson reads it back
                // with a plain invariant BigInteger.Parse.
                WritePayload(writer, value.AsBigInteger.ToString("R", CultureInfo.InvariantCulture));
                break;
            case ValueKind.Complex:
                writer.WritePropertyName(PayloadProp);
                // The real and imaginary parts are written as "R" strings under re and im; e.g.
                // 3+4i becomes an object with re "3" and im "4".
                WriteComplex(writer, value.AsComplex);
                break;
            case ValueKind.Rational:
                WritePayload(writer, value.AsRational.ToString());
                break;
            case ValueKind.Matrix:
                writer.WritePropertyName(PayloadProp);
                WriteMatrix(writer, value.AsMatrix);
                break;
            case ValueKind.Bag:
                writer.WritePropertyName(PayloadProp);
                writer.WriteStartArray();
                foreach (var element in value.AsBag)
                    WriteJson(writer, element, serializer);
                writer.WriteEndArray();
                break;
            case ValueKind.Date:
                // The "o" round-trip format keeps the offset and the fractional seconds, and
                // ReadJson parses it back with RoundtripKind.
                WritePayload(writer, value.AsDate.ToString("o", CultureInfo.InvariantCulture));
                break;
            case ValueKind.Duration:
                // The invariant "c" format, e.g. "1.02:30:00" for one day, two hours and thirty
                // minutes, is the only layout ReadJson accepts, since it reads with ParseExact.
                WritePayload(writer, value.AsDuration.ToString("c", CultureInfo.InvariantCulture));
                break;
            case ValueKind.Text:
                WritePayload(writer, value.AsText);
                break;
            case ValueKind.Bool:
                writer.WritePropertyName(PayloadProp);
                writer.WriteValue(value.AsBool);
                break;
            case ValueKind.Missing:
                // Payload omitted entirely for Missing.
                break;
            default:
                throw new JsonSerializationException($"Unsupported value kind '{value.Kind}'.");
        }

        // Default provenance is left out, so most envelopes hold only kind and payload;
        // ReadProvenance restores Provenance.None when the property is absent.
        if (!IsDefaultProvenance(value.Provenance))
        {
            writer.WritePropertyName(ProvenanceProp);
            writer.WriteStartObject();
            writer.WritePropertyName(ProvSourceProp);
            writer.WriteValue(value.Provenance.Source);
            // staleCache is written only when true, because a missing flag reads back as false.
            if (value.Provenance.StaleCache)
            {
                writer.WritePropertyName(ProvStaleProp);
                writer.WriteValue(true);
            }
            writer.WriteEndObject();
        }

        writer.WriteEndObject();
    }

    public override Value ReadJson(JsonReader reader, Type objectType, Value existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // Rejects a JSON null before JObject.Load runs; a null element inside a bag reaches this
        // check too.
        if (reader.TokenType == JsonToken.Null)
            throw new JsonSerializationException("A Value envelope cannot be null.");

        // Loading the whole envelope first lets its properties appear in any order, e.g.
        // provenance before kind.
        var obj = JObject.Load(reader);

        var kindToken = obj[KindProp]?.Value<string>() ?? throw new JsonSerializationException("Value envelope is missing its 'kind'.");
        // Matches the exact names WriteJson produces; an unknown tag throws rather than falling
        // back to Missing.
        if (!Enum.TryParse<ValueKind>(kindToken, ignoreCase: false, out var kind))
            throw new JsonSerializationException($"Unknown value kind '{kindToken}'.");

        var provenance = ReadProvenance(obj[ProvenanceProp] as JObject);
        var payload = obj[PayloadProp];

        // Each case validates its payload shape through the helpers, so an absent "v" throws for
        // every kind except Missing, which ignores any payload present.
        return kind switch
        {
            ValueKind.Decimal => Value.Decimal(decimal.Parse(RequireString(payload, kind), CultureInfo.InvariantCulture), provenance),
            ValueKind.BigInteger => Value.BigInteger(BigInteger.Parse(RequireString(payload, kind), CultureInfo.InvariantCulture), provenance),
            ValueKind.Complex => Value.Complex(ReadComplex(payload, kind), provenance),
            ValueKind.Rational => Value.Rational(BigRational.Parse(RequireString(payload, kind)), provenance),
            ValueKind.Matrix => Value.Matrix(ReadMatrix(payload, kind), provenance),
            ValueKind.Bag => Value.Bag(ReadBag(payload, kind, serializer), provenance),
            ValueKind.Date => Value.Date(DateTimeOffset.Parse(RequireString(payload, kind), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), provenance),
            ValueKind.Duration => Value.Duration(TimeSpan.ParseExact(RequireString(payload, kind), "c", CultureInfo.InvariantCulture), provenance),
            ValueKind.Text => Value.Text(RequireString(payload, kind), provenance),
            ValueKind.Bool => payload is null ? throw new JsonSerializationException("Bool value is missing its payload.") : Value.Bool(payload.Value<bool>(), provenance),
            ValueKind.Missing => Value.Missing(provenance),
            _ => throw new JsonSerializationException($"Unsupported value kind '{kind}'."),
        };
    }

    private static void WritePayload(JsonWriter writer, string payload)
    {
        writer.WritePropertyName(PayloadProp);
        writer.WriteValue(payload);
    }

    private static void WriteComplex(JsonWriter writer, System.Numerics.Complex value)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("re");
        writer.WriteValue(value.Real.ToString("R", CultureInfo.InvariantCulture));
        writer.WritePropertyName("im");
        writer.WriteValue(value.Imaginary.ToString("R", CultureInfo.InvariantCulture));
        writer.WriteEndObject();
    }

    private static void WriteMatrix(JsonWriter writer, MathNet.Numerics.LinearAlgebra.Matrix<double> matrix)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("rows");
        writer.WriteValue(matrix.RowCount);
        writer.WritePropertyName("cols");
        writer.WriteValue(matrix.ColumnCount);
        writer.WritePropertyName("data");
        writer.WriteStartArray();
        // Data is flattened row by row; a 2x3 matrix writes six strings, and element (1,0) sits at
        // index 1*3+0 = 3.
        for (var row = 0; row < matrix.RowCount; row++)
        {
            for (var col = 0; col < matrix.ColumnCount; col++)
                writer.WriteValue(matrix[row, col].ToString("R", CultureInfo.InvariantCulture));
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    private static System.Numerics.Complex ReadComplex(JToken? payload, ValueKind kind)
    {
        if (payload is not JObject obj)
            throw PayloadError(kind);

        var re = obj["re"]?.Value<string>()
            ?? throw PayloadError(kind);
        var im = obj["im"]?.Value<string>()
            ?? throw PayloadError(kind);
        return new System.Numerics.Complex(
            double.Parse(re, CultureInfo.InvariantCulture),
            double.Parse(im, CultureInfo.InvariantCulture));
    }

    private static Matrix<double> ReadMatrix(JToken? payload, ValueKind kind)
    {
        if (payload is not JObject obj)
            throw PayloadError(kind);

        var rows = (obj["rows"] ?? throw PayloadError(kind)).Value<int>();
        var cols = (obj["cols"] ?? throw PayloadError(kind)).Value<int>();
        // Checks the flat length before building the matrix, so a 2x3 header with five data items
        // throws instead of reading past the end of the array.
        if (obj["data"] is not JArray data || data.Count != rows * cols)
            throw new JsonSerializationException($"Matrix data length does not match {rows}x{cols}.");

        // The dense matrix is filled in the same row-major order the writer used, advancing one
        // shared index.
        var matrix = Matrix<double>.Build.Dense(rows, cols);
        var index = 0;
        for (var row = 0; row < rows; row++)
        {
            for (var col = 0; col < cols; col++)
                matrix[row, col] = double.Parse(data[index++].Value<string>() ?? throw PayloadError(kind), CultureInfo.InvariantCulture);
        }
        return matrix;
    }

    private IReadOnlyList<Value> ReadBag(JToken? payload, ValueKind kind, JsonSerializer serializer)
    {
        if (payload is not JArray array)
            throw PayloadError(kind);

        // Elements carry their own kind envelopes; nested bags must still round-trip losslessly (spec decisions.md
        // common-ladder, correctness gate: "never a flattened string").
        var list = new List<Value>(array.Count);
        foreach (var element in array)
        {
            using var sub = element.CreateReader();
            // Moves the new reader onto the element's first token so ReadJson sees the element
            // itself, including a null, before loading it.
            sub.Read();
            // Recursing through ReadJson gives each element the same kind and payload checks, so
            // bags nested to any depth read back as bags.
            list.Add(ReadJson(sub, typeof(Value), default, hasExistingValue: false, serializer));
        }
        return list;
    }

    private static Provenance ReadProvenance(JObject? obj)
    {
        if (obj is null)
            return Provenance.None;

        // Absent fields fall back one at a time: no source gives Provenance.None's source, and no
        // staleCache gives false.
        string source = obj[ProvSourceProp]?.Value<string>() ?? Provenance.None.Source;
        bool stale = obj[ProvStaleProp]?.Value<bool>() ?? false;
        return new Provenance(source, stale);
    }

    private static bool IsDefaultProvenance(Provenance provenance)
        => !provenance.StaleCache && provenance.Source == Provenance.None.Source;

    private static string RequireString(JToken? payload, ValueKind kind)
        => payload?.Value<string>() ?? throw PayloadError(kind);

    private static JsonSerializationException PayloadError(ValueKind kind)
        => new($"Malformed or missing payload for value kind '{kind}'.");
}
