using System.Collections.Generic;

namespace Meldero.Engine.Leibniz.Financial;

/// <summary>
/// Stable error-code vocabulary for the financial functions, shared across
/// <see cref="Depreciation"/>, <see cref="Solve"/>, <c>Markets</c>,
/// <c>ExtendedInvestment</c>, and <c>Tables</c>.
/// </summary>
internal static class FinancialErrors
{
    /// <summary>
    /// Every error built here carries this source tag, so callers can tell financial errors apart
    /// from other engine errors.
    /// </summary>
    public const string Source = "leibniz.financial";

    /// <summary>
    /// These code strings are compared by callers, so changing one breaks matching.
    /// </summary>
    public const string DomainError = "E3006-DOMAIN-ERROR";
    public const string DivByZero = "E3005-DIV-BY-ZERO";
    public const string DimensionMismatch = "E7001-DIMENSION-MISMATCH";
    public const string ConvergenceFailure = "E3008-CONVERGENCE-FAILURE";
    public const string ConnectorNotRegistered = "E5001-CONNECTOR-NOT-REGISTERED";
    public const string ConnectorTransient = "E5003-CONNECTOR-TRANSIENT-FAILURE";
    public const string CurrencyNoRate = "E7003-CURRENCY-NO-RATE";

    public static EngineError Domain(string function, string input) => new(
        DomainError,
        ErrorSeverity.Error,
        new Dictionary<string, object> { ["function"] = function, ["input"] = input },
        Source);

    public static EngineError DivideByZero(string expression) => new(
        DivByZero,
        ErrorSeverity.Error,
        new Dictionary<string, object> { ["expression"] = expression },
        Source);

    public static EngineError Dimension(string detail) => new(
        DimensionMismatch,
        ErrorSeverity.Error,
        new Dictionary<string, object> { ["detail"] = detail },
        Source);

    public static EngineError Convergence(string method, int iterations) => new(
        ConvergenceFailure,
        ErrorSeverity.Error,
        new Dictionary<string, object> { ["method"] = method, ["iterations"] = iterations },
        Source);

    /// <summary>
    /// Domain error for a registered function whose host input is not yet wired
    /// into the engine, so its body cannot be computed.
    /// </summary>
    public static EngineError HostTableNotWired(string function, string what) => new(
        DomainError,
        ErrorSeverity.Error,
        new Dictionary<string, object>
        {
            ["function"] = function,
            ["input"] = what + " is not yet wired into the engine; this body is registered but not yet computable",
        },
        Source);

    /// <summary>
    /// Generic, connector-agnostic not-wired signal for every connector-invoking function.
    /// </summary>
    public static EngineError ConnectorNotWired(string connector) => new(
        ConnectorNotRegistered,
        ErrorSeverity.Error,
        new Dictionary<string, object> { ["connector"] = connector },
        Source);

    /// <summary>
    /// Transient failure of a currency provider, a currency-specific signal
    /// separate from the generic ConnectorNotWired signal.
    /// </summary>
    public static EngineError CurrencyProviderUnavailable(string connector, string reason) => new(
        ConnectorTransient,
        ErrorSeverity.Error,
        new Dictionary<string, object> { ["connector"] = connector, ["reason"] = reason },
        Source);

    public static EngineError CurrencyNoRateFound(string fromCurrency, string toCurrency) => new(
        CurrencyNoRate,
        ErrorSeverity.Error,
        new Dictionary<string, object> { ["fromCurrency"] = fromCurrency, ["toCurrency"] = toCurrency },
        Source);
}
