/*
 * Builds the structured errors the matrix routines return. Each factory pairs one fixed code with
 * Error severity, a small string-keyed detail dictionary and the shared source tag. The Cholesky
 * routine uses DomainError and Source directly so it can add a hint entry.
 */
namespace Meldero.Engine.Leibniz.Matrices;

/// <summary>One source of the structured-error dictionaries the matrix routines emit, so the codes are defined once.</summary>
internal static class MatrixErrors
{
    public const string Source = "leibniz.matrices";

    public const string DomainError = "E3006-DOMAIN-ERROR";
    public const string SingularMatrix = "E3006-SINGULAR-MATRIX";
    public const string DivByZero = "E3005-DIV-BY-ZERO";
    public const string DimensionMismatch = "E7001-DIMENSION-MISMATCH";

    /// <summary>
    /// Callers pass a readable reason as input, such as "argument must be a matrix", not the
    /// offending value.
    /// </summary>
    public static EngineError Domain(string function, string input) => new(DomainError, ErrorSeverity.Error,
        new Dictionary<string, object> { ["function"] = function, ["input"] = input }, Source);

    /// <summary>
    /// Only the function name varies, and the hint text is the same for every caller.
    /// </summary>
    public static EngineError Singular(string function) => new(SingularMatrix, ErrorSeverity.Error,
        new Dictionary<string, object> { ["function"] = function, ["hint"] = "Matrix is singular - determinant is zero" }, Source);

    public static EngineError Dimension(string detail) => new(DimensionMismatch, ErrorSeverity.Error,
        new Dictionary<string, object> { ["detail"] = detail }, Source);

    public static EngineError DivisionByZero(string expression) => new(DivByZero, ErrorSeverity.Error,
        new Dictionary<string, object> { ["expression"] = expression }, Source);
}
