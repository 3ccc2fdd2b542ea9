using Meldero.Engine.Connectors.Registry;

namespace Meldero.Engine.Leibniz.Operators;

/// <summary>The API statement: a function of the connector registered under the statement's name.</summary>
public sealed class ApiCallOperator(IConnectorRegistry registry, IConnectorContext context) : ConnectorOperator(registry, context)
{
    public Task<OperatorOutcome> CallAsync(string connector, string function, IReadOnlyList<ConnectorValue> args)
        => InvokeAsync(connector, function, args);
}
