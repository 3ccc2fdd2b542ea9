using System.Collections.Generic;

namespace Meldero.Engine.Leibniz.Recursion;

/// <summary>
/// Recursion-surface error factory: builds the E3006 domain error carrying the
/// <c>function</c> context and the offending input description.
/// </summary>
internal static class RecursionErrors
{
    /// <summary>
    /// This is the source tag attached to every recursion error.
    /// </summary>
    public const string Source = "leibniz.recursion";

    public const string DomainError = "E3006-DOMAIN-ERROR";

    /// <summary>
    /// The input argument is the human-readable violation message, not the raw input value.
    /// </summary>
    public static EngineError Domain(string surface, string input)
        => new(
            DomainError,
            ErrorSeverity.Error,
            new Dictionary<string, object>
            {
                ["function"] = surface,
                ["input"] = input,
            },
            Source);
}
