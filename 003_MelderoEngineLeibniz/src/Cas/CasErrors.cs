/*
 * Builds the EngineError values for this namespace, all at Error severity with one source tag.
 * Domain errors put the function and input in a details dictionary, with an optional reason.
 */
namespace Meldero.Engine.Leibniz.Cas;

internal static class CasErrors
{
    public const string Source = "leibniz.cas";
    public const string DomainError = "E3006-DOMAIN-ERROR";
    public const string Cancelled = "E4003-CANCELLED";

    public static EngineError Domain(string function, string input) => new(
        DomainError,
        ErrorSeverity.Error,
        new Dictionary<string, object?> { ["function"] = function, ["input"] = input },
        Source);

    public static EngineError Domain(string function, string input, string reason) => new(
        DomainError,
        ErrorSeverity.Error,
        new Dictionary<string, object?> { ["function"] = function, ["input"] = input, ["reason"] = reason },
        Source);

    /// <summary>
    /// Carries no details dictionary, only the code, severity and source.
    /// </summary>
    public static EngineError CancelledError() => new(Cancelled, ErrorSeverity.Error, Source);
}
