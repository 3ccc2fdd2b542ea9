/*
 * Builds the error values returned by the date, bag and text functions. Every one goes through
 * Make with Error severity and the "leibniz.datebagtext" source, so they differ only in code and
 * slot names.
 */
namespace Meldero.Engine.Leibniz.DateBagText;

/// <summary>Error factory for the date, bag and text functions.</summary>
internal static class DateBagTextErrors
{
    public const string Source = "leibniz.datebagtext";

    public static EngineError Domain(string function, string input) =>
        Make("E3006-DOMAIN-ERROR", new() { ["function"] = function, ["input"] = input });

    public static EngineError Dimension(string detail) =>
        Make("E7001-DIMENSION-MISMATCH", new() { ["detail"] = detail });

    /// <summary>
    /// The kind slot is always the name of ValueKind.Bag, and the index and length are stored as
    /// given.
    /// </summary>
    public static EngineError IndexRange(int index, int length) =>
        Make("E7006-INDEX-OUT-OF-RANGE", new() { ["index"] = index, ["kind"] = nameof(ValueKind.Bag), ["length"] = length });

    public static EngineError KeyMissing(string key) =>
        Make("E7007-KEY-NOT-FOUND", new() { ["key"] = key });

    public static EngineError CrossDomainCoercion(string from, string to, string context) =>
        Make("E2001-CROSS-DOMAIN-COERCION", new() { ["from"] = from, ["to"] = to, ["context"] = context });

    private static EngineError Make(string code, Dictionary<string, object> slots) =>
        new(code, ErrorSeverity.Error, slots, Source);
}
