namespace Meldero.Engine.Leibniz.Numeric;

/// <summary>
/// Canonical "E…" codes for the Leibniz numeric evaluator (the E3xxx 'numeric'
/// band plus the E7001 matrix dimension code). Failures are reported as an
/// <see cref="EngineError"/> built by the factory methods below rather than
/// as C# exceptions.
/// </summary>
internal static class NumericErrors
{
    /// <summary>
    /// Stamped as the source on every error built here, so callers can tell numeric failures apart
    /// from other engine errors.
    /// </summary>
    public const string Source = "leibniz.numeric";

    /// <summary>E3001 — integer overflow.</summary>
    public const string IntOverflow = "E3001-INT-OVERFLOW";

    /// <summary>E3002 — decimal overflow.</summary>
    public const string DecimalOverflow = "E3002-DECIMAL-OVERFLOW";

    /// <summary>E3003 — real arithmetic produced ±∞.</summary>
    public const string RealInvalidInf = "E3003-REAL-INVALID-INF";

    /// <summary>E3004 — real arithmetic produced NaN.</summary>
    public const string RealInvalidNaN = "E3004-REAL-INVALID-NAN";

    /// <summary>E3005 — divide/mod by zero.</summary>
    public const string DivByZero = "E3005-DIV-BY-ZERO";

    /// <summary>E3006 — function domain violation.</summary>
    public const string DomainError = "E3006-DOMAIN-ERROR";

    /// <summary>E3007 — negative value in a context that requires a non-negative one.</summary>
    public const string NegativeInRealContext = "E3007-NEGATIVE-IN-REAL-CONTEXT";

    /// <summary>E7001 — matrix/vector dimensions incompatible.</summary>
    public const string DimensionMismatch = "E7001-DIMENSION-MISMATCH";

    /// <summary>
    /// The function name and the offending input are stored under the "function" and "input" keys
    /// of the error payload.
    /// </summary>
    public static EngineError Domain(string function, string input) =>
        new(
            DomainError,
            ErrorSeverity.Error,
            new Dictionary<string, object?> { ["function"] = function, ["input"] = input },
            Source);

    /// <summary>
    /// The single "expression" key holds a short text, for example "mod by 0", rather than the
    /// operands themselves.
    /// </summary>
    public static EngineError DivisionByZero(string expression) =>
        new(DivByZero, ErrorSeverity.Error, new Dictionary<string, object?> { ["expression"] = expression }, Source);

    public static EngineError DecimalOverflowError(string expression) =>
        new(DecimalOverflow, ErrorSeverity.Error, new Dictionary<string, object?> { ["expression"] = expression }, Source);

    public static EngineError InfiniteResult(string expression) =>
        new(RealInvalidInf, ErrorSeverity.Error, new Dictionary<string, object?> { ["expression"] = expression }, Source);

    public static EngineError UndefinedResult(string expression) =>
        new(RealInvalidNaN, ErrorSeverity.Error, new Dictionary<string, object?> { ["expression"] = expression }, Source);

    public static EngineError NegativeInReal(string operation) =>
        new(NegativeInRealContext, ErrorSeverity.Error, new Dictionary<string, object?> { ["operation"] = operation }, Source);

    public static EngineError Dimension(string detail) =>
        new(DimensionMismatch, ErrorSeverity.Error, new Dictionary<string, object?> { ["detail"] = detail }, Source);
}
