/*
 * Connector invocation contract: a connector gets a function name and argument values, plus a
 * context that carries cancellation, a transport and a recovery hook that takes a ConnectorError
 * and returns RecoveryRequestedEventArgs.
 */
using Meldero.Build;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Meldero.Engine.Connectors.Registry;

public interface IConnector
{
    Task<ConnectorResult> InvokeAsync ( string function, IReadOnlyList<ConnectorValue> args, IConnectorContext context );
}

public enum ConnectorValueKind
{
    Decimal,
    Text,
    Bool,
    Bytes,
    Bag,
    Null
}

public interface IConnectorContext
{
    CancellationToken CancellationToken { get; }

    IConnectorTransport Transport { get; }

    event EventHandler<RecoveryRequestedEventArgs>? RecoveryRequested;

    RecoveryRequestedEventArgs RaiseRecovery ( ConnectorError error );
}

[ReactorObfuscation ( Exclude = true )]
public enum RecoveryDecisionKind
{
    Stop,
    Retry,
    EnterValue
}
