using System.Collections.Generic;

namespace Meldero.Language.Church;

[Meldero.Build.ReactorObfuscation(Exclude = true)]
/// <summary>
/// <see cref="Length"/> is the character count when known, else 0.
/// </summary>
public readonly record struct SourceSpan(int Line, int Column, int Length)
{
    /// <summary>
    /// Length 0 marks the length as unknown, not an empty span.
    /// </summary>
    public static SourceSpan At(int line, int column) => new(line, column, 0);
}

/// <summary>
/// Record equality compares Slots by reference, so two diagnostics with identical slot contents in
/// different maps are unequal.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed record Diagnostic(
    Severity Severity,
    string Code,
    SourceSpan Span,
    string RenderedMessage,
    IReadOnlyDictionary<string, string> Slots)
{
    /// <summary>An empty slot map; shared so callers that omit Slots don't allocate.</summary>
    internal static readonly IReadOnlyDictionary<string, string> EmptySlots =
        new Dictionary<string, string>(0);

    /// <summary>Three-arg convenience: no rendered message, no slots.</summary>
    public Diagnostic(Severity severity, string code, SourceSpan span)
        : this(severity, code, span, string.Empty, EmptySlots) { }

    /// <summary>Four-arg convenience: no rendered message.</summary>
    public Diagnostic(Severity severity, string code, SourceSpan span, IReadOnlyDictionary<string, string> slots)
        : this(severity, code, span, string.Empty, slots) { }

    /// <summary>
    /// Only Severity.Error counts; every other severity gives false.
    /// </summary>
    public bool IsError => Severity == Severity.Error;
}
