/*
 * Pairs a Value with an optional annotation as an immutable record.
 */
namespace Meldero.Engine.Leibniz;

/// <summary>
/// Equality compares both fields; Annotation defaults to null.
/// </summary>
public readonly record struct TapeEntry(Value Value, string? Annotation = null);
