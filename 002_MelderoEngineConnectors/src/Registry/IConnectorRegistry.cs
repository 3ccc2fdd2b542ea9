/*
 * Registry contract: connectors are registered by capability document, with or without an
 * implementation, then fetched by name, enumerated and announced through Registered.
 */
using System;
using System.Collections.Generic;

namespace Meldero.Engine.Connectors.Registry;

public interface IConnectorRegistry
{
    void Register ( ConnectorCapabilityDocument capability, IConnector implementation );

    void Register ( ConnectorCapabilityDocument capability );

    IConnector Get ( string name );

    IEnumerable<IConnector> Enumerate ();

    event EventHandler<ConnectorRegisteredEventArgs>? Registered;
}
