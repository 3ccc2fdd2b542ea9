namespace Meldero.Engine.Leibniz.NumericalMethods;

using System.Collections.Generic;
using System.Numerics;

/// <summary>
/// Builds the diagnostics the numerical-methods library raises. All carry the source
/// <c>leibniz.numericalmethods</c>.
/// </summary>
internal static class NumericalMethodsErrors
{
    /// <summary>The shared source for numerical-methods diagnostics.</summary>
    public const string Source = "leibniz.numericalmethods";

    /// <summary>E3006: an argument's value falls outside the function's domain.</summary>
    public const string DomainError = "E3006-DOMAIN-ERROR";

    /// <summary>E3008: an iterative method did not converge.</summary>
    public const string ConvergenceFailure = "E3008-CONVERGENCE-FAILURE";

    /// <summary>E3009: an LP was infeasible or unbounded.</summary>
    public const string InfeasibleOrUnbounded = "E3009-INFEASIBLE-OR-UNBOUNDED";

    /// <summary>E7001: argument counts or shapes do not match.</summary>
    public const string DimensionMismatch = "E7001-DIMENSION-MISMATCH";

    /// <summary>Returns a domain-error diagnostic for <paramref name="function"/> receiving <paramref name="input"/>.</summary>
    public static EngineError Domain(string function, string input)
        => new(DomainError, ErrorSeverity.Error, new Dictionary<string, object>
        {
            ["function"] = function,
            ["input"] = input,
        }, Source);

    /// <summary>Returns a convergence-failure diagnostic for <paramref name="method"/> after <paramref name="iterations"/> iterations.</summary>
    public static EngineError Convergence(string method, int iterations)
        => new(ConvergenceFailure, ErrorSeverity.Error, new Dictionary<string, object>
        {
            ["method"] = method,
            ["iterations"] = iterations,
        }, Source);

    /// <summary>Returns an infeasible-or-unbounded diagnostic for an LP.</summary>
    public static EngineError InfeasibleOrUnboundedLp(string detail)
        => new(InfeasibleOrUnbounded, ErrorSeverity.Error, new Dictionary<string, object>
        {
            ["detail"] = detail,
        }, Source);

    /// <summary>Returns a dimension-mismatch diagnostic with the supplied detail.</summary>
    public static EngineError Dimension(string detail)
        => new(DimensionMismatch, ErrorSeverity.Error, new Dictionary<string, object>
        {
            ["detail"] = detail,
        }, Source);
}
