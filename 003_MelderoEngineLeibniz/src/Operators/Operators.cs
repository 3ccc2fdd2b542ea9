/*
 * Lets derived operators call a named connector function through a registry and a shared context,
 * turning the connector's result into an OperatorOutcome. Both registry and context are fixed at
 * construction and must be non-null. InvokeAsync looks up the connector, invokes it and maps any
 * ConnectorError to an EngineError.
 */
using Meldero.Engine.Connectors.Registry;

namespace Meldero.Engine.Leibniz.Operators;

public abstract class ConnectorOperator
{
    private readonly IConnectorRegistry _registry;
    private readonly IConnectorContext _context;

    protected const string OperatorSource = "leibniz.operators.connector";

    protected ConnectorOperator(IConnectorRegistry registry, IConnectorContext context)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    protected IConnectorContext Context => _context;

    protected async Task<OperatorOutcome> InvokeAsync(string connectorName, string function, IReadOnlyList<ConnectorValue> args)
    {
        var connector = _registry.Get(connectorName);
        // An unregistered name becomes a failed outcome with the connector name in its slots, not
        // an exception.
        if (connector is null)
        {
            return OperatorOutcome.Fail(new EngineError(
                "E5001-CONNECTOR-NOT-REGISTERED",
                ErrorSeverity.Error,
                new Dictionary<string, object> { ["connector"] = connectorName },
                OperatorSource));
        }

        var result = await connector.InvokeAsync(function, args, _context).ConfigureAwait(false);
        return result.IsSuccess ? OperatorOutcome.Ok(result.Value) : OperatorOutcome.Fail(MapError(result.Error));
    }

    protected static EngineError MapError(ConnectorError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Only the stale-cache code gets Warning severity, and every other code maps to Error.
        // InvokeAsync still returns Fail for it, so callers see a failed outcome carrying a
        // warning.
        var severity = error.Code == "W5001-CURRENCY-STALE-CACHE" ? ErrorSeverity.Warning : ErrorSeverity.Error;
        return new EngineError(error.Code, severity, error.Slots, error.Source);
    }
}

public readonly struct OperatorOutcome
{
    private OperatorOutcome(bool isSuccess, ConnectorValue? value, EngineError? error)
    {
        IsSuccess = isSuccess;
        Value = value;
        Error = error;
    }

    public bool IsSuccess { get; }

    public ConnectorValue? Value { get; }

    public EngineError? Error { get; }

    public static OperatorOutcome Ok(ConnectorValue value)
    {
        // Ok rejects a null value, so a successful outcome always carries one and Value is null
        // only on failure.
        return new OperatorOutcome(true, value ?? throw new ArgumentNullException(nameof(value)), null);
    }

    public static OperatorOutcome Fail(EngineError error)
    {
        return new OperatorOutcome(false, null, error ?? throw new ArgumentNullException(nameof(error)));
    }
}
