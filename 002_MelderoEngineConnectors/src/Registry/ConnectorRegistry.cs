namespace Meldero.Engine.Connectors.Registry;

/// <summary>
/// The connectors the host offers, by their capability id (e.g. <c>currency.cbi</c>). A document
/// registered without an implementation is known but cannot be called: Get answers null for it.
/// </summary>
public sealed class ConnectorRegistry : IConnectorRegistry
{
    private readonly Dictionary<string, (ConnectorCapabilityDocument Capability, IConnector? Implementation)> _entries = new(StringComparer.Ordinal);

    public event EventHandler<ConnectorRegisteredEventArgs>? Registered;

    public void Register(ConnectorCapabilityDocument capability, IConnector implementation)
    {
        ArgumentNullException.ThrowIfNull(capability);
        ArgumentNullException.ThrowIfNull(implementation);
        Add(capability, implementation);
    }

    public void Register(ConnectorCapabilityDocument capability)
    {
        ArgumentNullException.ThrowIfNull(capability);
        Add(capability, null);
    }

    /// <summary>The connector registered under the name, or null when none is.</summary>
    public IConnector Get(string name) => _entries.TryGetValue(name, out var entry) ? entry.Implementation! : null!;

    public IEnumerable<IConnector> Enumerate() => _entries.Values.Where(e => e.Implementation is not null).Select(e => e.Implementation!).ToList();

    /// <summary>The documents of every connector registered, callable or not.</summary>
    public IReadOnlyList<ConnectorCapabilityDocument> Capabilities
    {
        get
        {
            lock (_entries)
                return _entries.Values.Select(e => e.Capability).ToList();
        }
    }

    private void Add(ConnectorCapabilityDocument capability, IConnector? implementation)
    {
        lock (_entries)
        {
            _entries[capability.ConnectorId] = (capability, implementation);
        }

        Registered?.Invoke(this, new ConnectorRegisteredEventArgs());
    }
}
