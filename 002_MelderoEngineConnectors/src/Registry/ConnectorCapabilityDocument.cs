/*
 * Plain init-only data types that describe a connector. The document holds identity and version
 * fields plus a list of functions; each function holds its parameters, an optional return type and
 * its declared error codes with their recovery mode. Strings default to empty and lists to empty,
 * so an unset document has an empty id and no functions.
 */
namespace Meldero.Engine.Connectors.Registry;

/// <summary>
/// What a connector offers: its id and the functions it can be called with.
/// </summary>
public sealed class ConnectorCapabilityDocument
{
    public string SchemaVersion { get; init; } = "1.0";

    /// <summary>
    /// ConnectorRegistry keys its entries by this id, so a second document with the same id
    /// replaces the first.
    /// </summary>
    public string ConnectorId { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    public bool RequiresNetwork { get; init; }

    public IReadOnlyList<ConnectorFunction> Functions { get; init; } = [];
}

public sealed class ConnectorFunction
{
    public string Name { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<ConnectorParameter> Params { get; init; } = [];

    public ConnectorReturn? Returns { get; init; }

    public IReadOnlyList<ConnectorErrorSpec> Errors { get; init; } = [];

    public bool Deterministic { get; init; }
}

public sealed class ConnectorParameter
{
    public string Name { get; init; } = string.Empty;

    public ConnectorTypeName Type { get; init; }
}

public sealed class ConnectorReturn
{
    public ConnectorTypeName Type { get; init; }
}

public sealed class ConnectorErrorSpec
{
    public string Code { get; init; } = string.Empty;

    public ConnectorRecoveryMode Recovery { get; init; }
}
