/*
 * Builds the unit subsystem's engine errors, each with Error severity, the leibniz.units source,
 * and an ordinal-keyed detail map that holds the offending text.
 */
namespace Meldero.Engine.Leibniz.Units;

internal static class UnitErrors
{
    public const string Source = "leibniz.units";

    public const string UnitUnknown = "E7002-UNIT-UNKNOWN";
    public const string MalformedUnit = "E7008-MALFORMED-UNIT";

    public static EngineError UnknownUnit(string token) => new(
        UnitUnknown,
        ErrorSeverity.Error,
        new Dictionary<string, object>(StringComparer.Ordinal) { ["token"] = token },
        Source);

    public static EngineError MalformedUnitExpression(string text) => new(
        MalformedUnit,
        ErrorSeverity.Error,
        new Dictionary<string, object>(StringComparer.Ordinal) { ["text"] = text },
        Source);

    /// <summary>
    /// Ambiguity is reported under the malformed-unit code. Only the extra hint entry tells it
    /// apart from MalformedUnitExpression.
    /// </summary>
    public static EngineError AmbiguousUnit(string token, string hint) => new(
        MalformedUnit,
        ErrorSeverity.Error,
        new Dictionary<string, object>(StringComparer.Ordinal) { ["text"] = token, ["hint"] = hint },
        Source);
}
