using Meldero.Engine.Tape.Session;
using Newtonsoft.Json;

namespace Meldero.Engine.Tape.Persistence;

/// <summary>
/// Shared Newtonsoft settings used to round-trip <see cref="CastRecord"/> values as
/// single-line UTF-8 JSON (Cast §5.0). The serializer is configured to ignore null fields
/// to keep the on-disk format lean.
/// </summary>
public static class CastJson
{
    /// <summary>
    /// This serializer is built once from the same settings that the per-record helpers create
    /// fresh on every call.
    /// </summary>
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(CreateSettings());

    /// <summary>The configured <see cref="CreateSettings"/> JSON serializer used for all CAST I/O.</summary>
    public static JsonSerializer SharedSerializer => Serializer;

    /// <summary>
    /// Constructs a fresh Newtonsoft <see cref="JsonSerializerSettings"/> tuned for single-line UTF-8
    /// CAST records (no null fields, ISO-8601 date formatting, dates kept as strings on read).
    /// </summary>
    public static JsonSerializerSettings CreateSettings() => new()
    {
        Formatting = Formatting.None,
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
    };

    /// <summary>
    /// Formatting.None gives one line per record. Properties that are null are left out rather than
    /// written as null.
    /// </summary>
    public static string SerializeRecord(CastRecord @record)
    {
        return JsonConvert.SerializeObject(@record, CreateSettings());
    }

    public static CastRecord DeserializeRecord(string line)
    {
        // The literal JSON null deserializes to null. That case is turned into an exception, so
        // callers never receive a null record.
        return JsonConvert.DeserializeObject<CastRecord>(line, CreateSettings()) ?? throw new JsonSerializationException("Deserialised a null .cast record.");
    }
}
