namespace Meldero.Engine.Connectors.Registry;

/// <summary>
/// What every connector call gets from the host: the transport, the cancellation token and the
/// recovery hook.
/// </summary>
public sealed class ConnectorContext(IConnectorTransport transport, CancellationToken cancellationToken = default) : IConnectorContext
{
    public CancellationToken CancellationToken { get; } = cancellationToken;

    public IConnectorTransport Transport { get; } = transport ?? throw new ArgumentNullException(nameof(transport));

    public event EventHandler<RecoveryRequestedEventArgs>? RecoveryRequested;

    public RecoveryRequestedEventArgs RaiseRecovery(ConnectorError error)
    {
        var args = new RecoveryRequestedEventArgs(error);
        RecoveryRequested?.Invoke(this, args);
        return args;
    }
}
