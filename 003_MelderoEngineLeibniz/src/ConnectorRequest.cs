/*
 * Immutable description of a question for an external connector: the connector name, the function
 * it must answer, the unevaluated IR arguments and the request kind, with each reference argument
 * checked for null.
 */
using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Engine.Leibniz;

public sealed class ConnectorRequest
{
    public ConnectorRequest(string connectorName, string function, IReadOnlyList<IrExpression> args, ConnectorRequestKind kind)
    {
        ConnectorName = connectorName ?? throw new ArgumentNullException(nameof(connectorName));
        Function = function ?? throw new ArgumentNullException(nameof(function));
        Args = args ?? throw new ArgumentNullException(nameof(args));
        Kind = kind;
    }

    public string ConnectorName { get; }
    public string Function { get; }
    public IReadOnlyList<IrExpression> Args { get; }
    public ConnectorRequestKind Kind { get; }
}
