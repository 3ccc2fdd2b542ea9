namespace Meldero.Engine.Tape.Session;

using System;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;

/// <summary>
/// Runtime tape entry. Mirrors the wire record shape but is mutable so the tape
/// session can apply edits inline; the persisted file is written from this
/// shape via <see cref="ToRecord"/>.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)] // JSON shape — Newtonsoft.Json attributes + wire contract 
public sealed class TapeEntry
{
    /// <summary>
    /// Id is fixed at construction and has no setter. Everything else can be changed in place when
    /// edits are applied.
    /// </summary>
    public TapeEntry(TapeEntryId id, int lineNumber, EntryKind kind)
    {
        Id = id;
        LineNumber = lineNumber;
        Kind = kind;
    }

    public TapeEntryId Id { get; }
    public int LineNumber { get; set; }
    public EntryKind Kind { get; set; }
    public string SourceText { get; set; }
    public IrExpression Ir { get; set; }
    public Value? Value { get; set; }
    public string DisplayString { get; set; }
    public RecordProvenance Provenance { get; set; }
    public UserNote UserNote { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// ToWire throws ArgumentOutOfRangeException for an EntryKind value outside the four mapped
    /// cases, so an undefined enum value fails here rather than writing a bad kind.
    /// </summary>
    public TapeEntryRecord ToRecord() =>
        new TapeEntryRecord
        {
            KindRaw = Kind.ToWire(),
            Id = Id,
            LineNumber = LineNumber,
            SourceText = SourceText,
            Ir = Ir,
            Value = Value,
            DisplayString = DisplayString,
            Provenance = Provenance,
            UserNote = UserNote,
            CreatedAt = CreatedAt,
        };

    /// <summary>
    /// FromWire throws ArgumentException for any kind string other than the four lowercase names.
    /// That includes null and case variants such as "Input", so a malformed line fails at lift
    /// time.
    /// </summary>
    public static TapeEntry LiftFromRecord(TapeEntryRecord record) =>
        new TapeEntry(record.Id, record.LineNumber, EntryKindExtensions.FromWire(record.KindRaw))
        {
            SourceText = record.SourceText,
            Ir = record.Ir,
            Value = record.Value,
            DisplayString = record.DisplayString,
            Provenance = record.Provenance,
            UserNote = record.UserNote,
            CreatedAt = record.CreatedAt,
        };
}

/// <summary>
/// Wire-format helpers for <see cref="EntryKind"/>. The wire format historically
/// used strings ("input" / "result" / …) and the lowercase mapping is part of
/// the on-disk schema, so the conversion lives here rather than on the enum
/// itself.
/// </summary>
public static class EntryKindExtensions
{
    /// <summary>
    /// The mapping must stay symmetric with FromWire. Each enum value's string has to parse back to
    /// the same value, or a round trip through the file changes an entry's kind.
    /// </summary>
    public static string ToWire(this EntryKind kind) => kind switch
    {
        EntryKind.Input => "input",
        EntryKind.Result => "result",
        EntryKind.Annotation => "annotation",
        EntryKind.Error => "error",
        _ => throw new System.ArgumentOutOfRangeException(nameof(kind), kind, "Unknown entry kind."),
    };

    /// <summary>
    /// The match is exact and case-sensitive. A null wire string falls to the default arm and
    /// throws.
    /// </summary>
    public static EntryKind FromWire(string wire) => wire switch
    {
        "input" => EntryKind.Input,
        "result" => EntryKind.Result,
        "annotation" => EntryKind.Annotation,
        "error" => EntryKind.Error,
        _ => throw new System.ArgumentException($"Unknown entry kind '{wire}'.", nameof(wire)),
    };
}
