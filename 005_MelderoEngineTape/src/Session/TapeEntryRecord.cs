namespace Meldero.Engine.Tape.Session;

using System;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Tape.Persistence;
using Newtonsoft.Json;

/// <summary>
/// One Input/Result/Annotation/Error entry. All four variants share the same
/// wire shape; the concrete "kind" string is carried by <see cref="KindRaw"/>
/// and set by the producer, matching cast_file_format.md.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)] // JSON shape — Newtonsoft.Json attributes + wire contract     
public sealed class TapeEntryRecord : CastRecord
{
    /// <summary>
    /// The concrete wire discriminator string for this entry, supplied by the
    /// producer (parser) — one of "input", "result", "annotation", "error".
    /// Resolved from the EntryKind enum at the producer site.
    /// </summary>
    [JsonIgnore]
    public override string Kind => KindRaw;

    /// <summary>
    /// Kind is marked JsonIgnore because KindRaw serialises under the same "kind" name at Order
    /// -100. Two properties mapped to one JSON name would clash on serialisation.
    /// </summary>
    [JsonProperty("id")]
    public TapeEntryId Id { get; set; }

    [JsonProperty("lineNumber")]
    public int LineNumber { get; set; }

    /// <summary>
    /// The optional fields below use NullValueHandling.Ignore. A null value is omitted from the
    /// line instead of being written as null, so readers must treat an absent key as null.
    /// </summary>
    [JsonProperty("sourceText", NullValueHandling = NullValueHandling.Ignore)]
    public string SourceText { get; set; }

    [JsonProperty("ir", NullValueHandling = NullValueHandling.Ignore)]
    public IrExpression Ir { get; set; }

    /// <summary>
    /// Value is a nullable struct and needs its own converter. With NullValueHandling.Ignore, a
    /// null Value is never written, so the converter only sees present values on write.
    /// </summary>
    [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
    [JsonConverter(typeof(NullableValueJsonConverter))]
    public Value? Value { get; set; }

    [JsonProperty("displayString", NullValueHandling = NullValueHandling.Ignore)]
    public string DisplayString { get; set; }

    [JsonProperty("provenance", NullValueHandling = NullValueHandling.Ignore)]
    public RecordProvenance Provenance { get; set; }

    [JsonProperty("userNote", NullValueHandling = NullValueHandling.Ignore)]
    public UserNote UserNote { get; set; }

    /// <summary>
    /// CreatedAt has no null handling and is always written. An entry that was never stamped
    /// serialises as default(DateTimeOffset).
    /// </summary>
    [JsonProperty("createdAt")]
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// The wire discriminator string written back out for this record. Set by the
    /// producer (parser/writer) to one of: "input", "result", "annotation", "error".
    /// </summary>
    [JsonProperty("kind", Order = -100)]
    public string KindRaw { get; set; } = "input";
}
