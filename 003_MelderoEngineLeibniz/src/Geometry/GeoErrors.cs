namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// Shared registry slice for the locus geometry engine.
/// </summary>
internal static class GeoErrors
{
    /// <summary>
    /// Tags every error raised by this registry slice with its origin.
    /// </summary>
    public const string Source = "leibniz.geometry";

    public const string DomainError = "E3006-DOMAIN-ERROR";

    /// <summary>
    /// A domain error raised by the geometry function <paramref name="surface"/>
    /// for the given <paramref name="input"/>.
    /// </summary>
    public static EngineError Domain(string surface, string input) => new(
        DomainError,
        ErrorSeverity.Error,
        new System.Collections.Generic.Dictionary<string, object>
        {
            ["function"] = surface,
            ["input"] = input
        },
        Source);
}
