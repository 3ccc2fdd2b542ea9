/*
 * An error record carrying a code, severity, source and slot dictionary, whose shorter constructor
 * needs no slots.
 */
using Meldero.Build;
using System.Collections.Generic;

namespace Meldero.Engine.Leibniz;

/// <summary>
/// A structured engine error. Slots capture diagnostic context.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed record EngineError(
    string Code,
    ErrorSeverity Severity,
    IReadOnlyDictionary<string, object> Slots,
    string Source)
{
    /// <summary>
    /// One empty dictionary shared by every error built without slots, so none allocates its own.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object> NoSlots = new Dictionary<string, object>(0);

    /// <summary>
    /// Supplies the shared empty slots, so Slots is never null here.
    /// </summary>
    public EngineError(string code, ErrorSeverity severity, string source)
        : this(code, severity, NoSlots, source)
    {
    }
}
