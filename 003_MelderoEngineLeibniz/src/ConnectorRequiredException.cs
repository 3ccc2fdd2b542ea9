/*
 * Thrown to stop evaluation when a connector must answer; the request it carries names the
 * connector and function.
 */
using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Engine.Leibniz;

public sealed class ConnectorRequiredException : Exception
{
    public ConnectorRequiredException(ConnectorRequest request)
        : base($"connector '{request.ConnectorName}' must answer '{request.Function}'")
    {
        Request = request;
    }

    public ConnectorRequest Request { get; }
}
