/*
 * Builds the EngineError values used by the statistics functions. Each factory wraps one of three
 * codes (domain, dimension mismatch, convergence) at Error severity, with a small dictionary of
 * details and the shared source name.
 */
namespace Meldero.Engine.Leibniz.Statistics;

/// <summary>Leibniz statistics module (DESIGN §5.3) shared diagnostics.</summary>
internal static class StatisticsErrors
{
    public const string Source = "leibniz.statistics";
    public const string DomainError = "E3006-DOMAIN-ERROR";               // e.g. non-positive-integer pole, x ≤ 0 for log γ, insufficient data
    public const string DimensionMismatch = "E7001-DIMENSION-MISMATCH";    // bag-length / paired-input mismatch
    public const string ConvergenceFailure = "E3008-CONVERGENCE-FAILURE";    // Levenberg-Marquardt did not converge
    /// <summary>
    /// The details dictionary uses the keys "function" and "input", where input is a human-readable
    /// description of the violated condition.
    /// </summary>
    public static EngineError Domain(string function, string input) => new(
        DomainError,
        ErrorSeverity.Error,
        new Dictionary<string, object>
        {
            ["function"] = function,
            ["input"] = input,
        },
        Source);

    public static EngineError Dimension(string detail) => new(
        DimensionMismatch,
        ErrorSeverity.Error,
        new Dictionary<string, object> { ["detail"] = detail },
        Source);

    /// <summary>
    /// The iteration count is stored as an int object in the details, alongside the method name.
    /// </summary>
    public static EngineError Convergence(string method, int iterations) => new(
        ConvergenceFailure,
        ErrorSeverity.Error,
        new Dictionary<string, object>
        {
            ["method"] = method,
            ["iterations"] = iterations,
        },
        Source);
}
