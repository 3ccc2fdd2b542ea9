/*
 * Builds EngineError values for inequality-solver failures, each with a fixed code, Error
 * severity, a small detail dictionary and the shared Source tag.
 */
namespace Meldero.Engine.Leibniz.Inequalities;

/// <summary>Error factories for inequality-solver failures (E3006, E3008).</summary>
internal static class InequalityErrors
{
    public const string Source = "leibniz.inequalities";

    public const string DomainError = "E3006-DOMAIN-ERROR";
    public const string ConvergenceFailure = "E3008-CONVERGENCE-FAILURE";

    /// <summary>
    /// Stores the surface text under "function" and the rejected input under "input".
    /// </summary>
    public static EngineError Domain(string surface, string input) =>
        new(DomainError, ErrorSeverity.Error,
            new Dictionary<string, object> { ["function"] = surface, ["input"] = input },
            Source);

    /// <summary>
    /// Stores the surface text under "method", next to the iteration count.
    /// </summary>
    public static EngineError Convergence(string surface, int iterations) =>
        new(ConvergenceFailure, ErrorSeverity.Error,
            new Dictionary<string, object> { ["method"] = surface, ["iterations"] = iterations },
            Source);
}
