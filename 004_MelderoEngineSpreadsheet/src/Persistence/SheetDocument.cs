using System.Globalization;
using System.Numerics;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Spreadsheet.Conditional;
using Meldero.Engine.Spreadsheet.Model;
using Meldero.Engine.Spreadsheet.Recalc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Spreadsheet.Persistence;

/// <summary>JSON converter that handles polymorphic <see cref="Value"/> serialisation/deserialisation.</summary>
public sealed class SpreadsheetValueJsonConverter : JsonConverter<Value>
{
    private const string KindProp   = "kind";
    private const string TextProp   = "text";
    private const string KindDecimal    = "decimal";
    private const string KindBigInteger = "bigint";
    private const string KindRational   = "rational";
    private const string KindText       = "text";
    private const string KindBool       = "bool";
    private const string KindMissing    = "missing";
    private const string KindBag        = "bag";
    private const string ElementsProp   = "elements";

    /// <summary>
    /// Each value is written as an object with a "kind" discriminator and a payload. Numbers are
    /// written as invariant-culture strings rather than JSON numbers, so decimal, BigInteger and
    /// rational values keep every digit.
    /// </summary>
    public override void WriteJson(JsonWriter writer, Value value, JsonSerializer serializer)
    {
        writer.WriteStartObject();
        switch (value.Kind)
        {
            case ValueKind.Decimal:
                writer.WritePropertyName(KindProp); writer.WriteValue(KindDecimal);
                writer.WritePropertyName(TextProp); writer.WriteValue(value.AsDecimal.ToString(CultureInfo.InvariantCulture));
                break;
            case ValueKind.BigInteger:
                writer.WritePropertyName(KindProp); writer.WriteValue(KindBigInteger);
                writer.WritePropertyName(TextProp); writer.WriteValue(value.AsBigInteger.ToString("R", CultureInfo.InvariantCulture));
                break;
            case ValueKind.Rational:
                writer.WritePropertyName(KindProp); writer.WriteValue(KindRational);
                writer.WritePropertyName(TextProp); writer.WriteValue(value.AsRational.ToString());
                break;
            case ValueKind.Text:
                writer.WritePropertyName(KindProp); writer.WriteValue(KindText);
                writer.WritePropertyName(TextProp); writer.WriteValue(value.AsText);
                break;
            case ValueKind.Bool:
                writer.WritePropertyName(KindProp); writer.WriteValue(KindBool);
                // The bool payload is a JSON boolean stored under the "text" property. The reader
                // reads it back as a bool.
                writer.WritePropertyName(TextProp); writer.WriteValue(value.AsBool);
                break;
            case ValueKind.Missing:
                writer.WritePropertyName(KindProp); writer.WriteValue(KindMissing);
                break;
            case ValueKind.Bag:
                writer.WritePropertyName(KindProp); writer.WriteValue(KindBag);
                writer.WritePropertyName(ElementsProp);
                writer.WriteStartArray();
                foreach (Value element in value.AsBag)
                {
                    // Bag elements recurse through the same writer, so nested bags nest in the
                    // JSON. FromJObject mirrors this on read.
                    WriteJson(writer, element, serializer);
                }
                writer.WriteEndArray();
                break;
            // Only the kinds listed above can be persisted. Any other kind makes the save throw
            // instead of writing something that cannot be read back.
            default:
                throw new JsonSerializationException(
                    $"A spreadsheet cell constant cannot hold a {value.Kind} value; it cannot be persisted.");
        }
        writer.WriteEndObject();
    }

    public override Value ReadJson(JsonReader reader, Type objectType, Value existingValue,
        bool hasExistingValue, JsonSerializer serializer)
    {
        // A null token is rejected. An absent cell value is simply omitted on write, because
        // CellDocument ignores null.
        if (reader.TokenType == JsonToken.Null)
        {
            throw new JsonSerializationException("A persisted cell Value cannot be null.");
        }

        // The default <c>DateParseHandling.DateTime</c> turns date-like strings into dates.
        // Turn this reader's sniffing off before loading so a text payload is never silently
        // reinterpreted as a date.
        reader.DateParseHandling = DateParseHandling.None;
        JObject obj = JObject.Load(reader);
        return FromJObject(obj);
    }

    private static Value FromJObject(JObject obj)
    {
        // A missing "kind" property fails the load instead of defaulting to some kind.
        string kind = obj[KindProp]?.Value<string>()
            ?? throw new JsonSerializationException("A persisted cell Value is missing its 'kind' discriminator.");
        switch (kind)
        {
            case KindDecimal:
                // Only a sign and a decimal point are accepted: no exponent, no thousands
                // separators and no surrounding whitespace. This is the shape the
                // invariant-culture ToString writes.
                return Value.Decimal(
                    decimal.Parse(RequiredText(obj), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture));
            case KindBigInteger:
                return Value.BigInteger(
                    BigInteger.Parse(RequiredText(obj), NumberStyles.Integer, CultureInfo.InvariantCulture));
            case KindRational:
                return Value.Rational(
                    BigRational.Parse(RequiredText(obj)));
            case KindText:
                return Value.Text(
                    obj[TextProp]?.Value<string>()
                        ?? throw new JsonSerializationException("A persisted text Value is missing its 'text' payload."));
            case KindBool:
                return Value.Bool(
                    obj[TextProp]?.Value<bool>()
                        ?? throw new JsonSerializationException("A persisted bool Value is missing its payload."));
            case KindMissing:
                return Value.Missing();
            case KindBag:
                JArray? elementsArray = obj[ElementsProp] as JArray
                    ?? throw new JsonSerializationException("A persisted bag Value is missing its 'elements' array.");
                var bag = new Value[elementsArray.Count];
                for (int i = 0; i < elementsArray.Count; i++)
                {
                    // Every bag element must itself be a value object. Nested bags are read
                    // recursively.
                    bag[i] = FromJObject(
                        elementsArray[i] as JObject
                        ?? throw new JsonSerializationException("A persisted bag element is not a value object."));
                }
                return Value.Bag(bag);
            default:
                throw new JsonSerializationException($"Unknown persisted cell Value kind '{kind}'.");
        }
    }

    private static string RequiredText(JObject obj)
        => obj[TextProp]?.Value<string>()
            ?? throw new JsonSerializationException("A persisted numeric Value is missing its 'text' payload.");
}

/// <summary>
/// Container for persisting a full spreadsheet workbook and its sheet cells
/// to JSON. The shape is flat by design: one document holds N sheets,
/// each sheet holds N cells.
/// </summary>
public sealed class WorkbookDocument
{
    /// <summary>
    /// Documents written by this code carry this number in "formatVersion".
    /// </summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>Format version for forward-compat.</summary>
    [JsonProperty("formatVersion")]
    public int FormatVersion { get; set; } = CurrentFormatVersion;

    /// <summary>Default (uniform) column count.</summary>
    [JsonProperty("columns")]
    public int Columns { get; set; }

    /// <summary>Default (uniform) row count.</summary>
    [JsonProperty("rows")]
    public int Rows { get; set; }

    /// <summary>Ordered list of sheets in this workbook.</summary>
    [JsonProperty("sheets")]
    public List<SheetDocument> Sheets { get; set; } = [];
}

/// <summary>
/// One sheet's worth of cells inside a <see cref="WorkbookDocument"/>.
/// </summary>
public sealed class SheetDocument
{
    /// <summary>Stable per-session sheet name; used to reference this sheet.</summary>
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>The cells on this sheet.</summary>
    [JsonProperty("cells")]
    public List<CellDocument> Cells { get; set; } = [];

    /// <summary>The conditional-formatting rules on this sheet.</summary>
    [JsonProperty("conditionalRules")]
    public List<ConditionalRuleDocument> ConditionalRules { get; set; } = [];

    /// <summary>The chart bindings on this sheet.</summary>
    [JsonProperty("chartBindings")]
    public List<ChartBindingDocument> ChartBindings { get; set; } = [];
}

/// <summary>
/// One persisted cell. Carries only the three things a cell is — its raw, its value,
/// and its sheet-local address — on a bare property-mapped object.
/// </summary>
public sealed class CellDocument
{
    /// <summary>Sheet-local column number (1=A).</summary>
    [JsonProperty("col")]
    public int Col { get; set; }

    /// <summary>Sheet-local row number (1-origin).</summary>
    [JsonProperty("row")]
    public int Row { get; set; }

    /// <summary>Raw user input — text or <c>=</c>-formula. The serialised form of the cell.</summary>
    [JsonProperty("raw")]
    public string Raw { get; set; } = string.Empty;

    /// <summary>
    /// A constant cell's value, omitted when absent. <see cref="SpreadsheetValueJsonConverter"/>
    /// persists the kinds a constant cell can hold and rejects every other kind.
    /// </summary>
    [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
    [JsonConverter(typeof(SpreadsheetValueJsonConverter))]
    public Value? Value { get; set; }
}
