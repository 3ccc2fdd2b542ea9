/*
 * Builds the EngineError values that the base-N functions return, all with Error severity and
 * source "leibniz.basen". Domain errors carry the function and the offending input; coercion
 * errors carry the source kind, the target kind and the context.
 */
namespace Meldero.Engine.Leibniz.BaseN;

/// <summary>Error factory for the base-N functions.</summary>
internal static class BaseNErrors
{
    public const string Source = "leibniz.basen";
    public const string DomainError = "E3006-DOMAIN-ERROR";
    public const string CrossDomainCoercionCode = "E2001-CROSS-DOMAIN-COERCION";

    public static EngineError Domain(string function, string input) =>
        new(DomainError, ErrorSeverity.Error, new Dictionary<string, object> { ["function"] = function, ["input"] = input }, Source);

    public static EngineError CrossDomainCoercion(string from, string to, string context) =>
        new(CrossDomainCoercionCode, ErrorSeverity.Error, new Dictionary<string, object>
        {
            ["from"] = from, ["to"] = to, ["context"] = context,
        }, Source);
}
