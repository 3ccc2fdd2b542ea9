using Meldero.Engine.Leibniz;

namespace Meldero.Engine.Spreadsheet.Functions;

/// <summary>
/// Error factory shared by the spreadsheet function layers
/// (<see cref="SpreadsheetFunctions"/>), under the spreadsheet layer's own
/// <see cref="Source"/>.
/// </summary>
internal static class SpreadsheetFunctionErrors
{
    public const string Source = "spreadsheet.functions";

    public const string DomainError = "E3006-DOMAIN-ERROR";
    public const string DimensionMismatch = "E7001-DIMENSION-MISMATCH";
    public const string DivideByZero = "E3005-DIV-BY-ZERO";

    /// <summary>No such key / function / sheet / column.</summary>
    public const string NotAvailable = "E7007-KEY-NOT-FOUND";
    public const string NonReal = "E3007-NEGATIVE-IN-REAL-CONTEXT";

    // S3xxx — aggregate and range codes.
    public const string EmptyAggregate = "S3001-EMPTY-AGGREGATE";
    public const string MalformedRange = "S3002-MALFORMED-RANGE";

    /// <summary>Domain error (e.g. <c>SQRT(-1)</c>, an <c>IF</c> whose condition has no value).</summary>
    public static EngineError Domain(string function, string detail) =>
        new(
            DomainError,
            ErrorSeverity.Error,
            new Dictionary<string, object> { ["function"] = function, ["input"] = detail },
            Source);

    /// <summary>Arity error (E7001 <c>DimensionMismatch</c>, <c>detail</c> key).</summary>
    public static EngineError Arity(string function, int min, int max, int got)
    {
        // Equal bounds print one number, e.g. "2"; otherwise a range, with int.MaxValue shown as
        // "n", e.g. min 1, max int.MaxValue gives "1..n".
        var shape = min == max
            ? min.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : $"{min}..{(max == int.MaxValue ? "n" : max.ToString(System.Globalization.CultureInfo.InvariantCulture))}";
        // Arity errors share the E7001 dimension-mismatch code and carry a "detail" key, not the
        // "function"/"input" keys the other factories use.
        return new EngineError(
            DimensionMismatch,
            ErrorSeverity.Error,
            new Dictionary<string, object> { ["detail"] = $"{function} takes {shape} argument(s), got {got}" },
            Source);
    }

    /// <summary>Dimension mismatch (E7001).</summary>
    public static EngineError Dimension(string detail) =>
        new(
            DimensionMismatch,
            ErrorSeverity.Error,
            new Dictionary<string, object> { ["detail"] = detail },
            Source);

    /// <summary>Division by zero (E3005).</summary>
    public static EngineError DivByZero(string function) =>
        new(
            DivideByZero,
            ErrorSeverity.Error,
            new Dictionary<string, object> { ["expression"] = function },
            Source);

    /// <summary>Non-numeric-context result, e.g. <c>LOG(-1)</c> (E3007).</summary>
    public static EngineError NonRealResult(string function, string detail) =>
        new(
            NonReal,
            ErrorSeverity.Error,
            new Dictionary<string, object> { ["function"] = function, ["input"] = detail },
            Source);

    /// <summary>Missing key / function / sheet / column (E7007).</summary>
    public static EngineError NotFound(string function, string detail) =>
        new(
            NotAvailable,
            ErrorSeverity.Error,
            new Dictionary<string, object> { ["function"] = function, ["input"] = detail },
            Source);

    /// <summary>
    /// Empty aggregate (S3001), reported with Warning severity, the mildest there is.
    /// </summary>
    public static EngineError Empty(string function) =>
        new(
            EmptyAggregate,
            ErrorSeverity.Warning,
            new Dictionary<string, object> { ["function"] = function },
            Source);

    /// <summary>Malformed range reference (S3002), e.g. a non-tabular selection.</summary>
    public static EngineError BadRange(string function, string detail) =>
        new(
            MalformedRange,
            ErrorSeverity.Error,
            new Dictionary<string, object> { ["function"] = function, ["input"] = detail },
            Source);
}
