using System.Globalization;

namespace Meldero.Engine.Connectors.Registry;

/// <summary>
/// One argument or result passed across the connector boundary.
/// </summary>
public sealed class ConnectorValue
{
    private readonly object? _value;

    private ConnectorValue(ConnectorValueKind kind, object? value)
    {
        Kind = kind;
        _value = value;
    }

    public ConnectorValueKind Kind { get; }

    public static ConnectorValue Text(string value) => new(ConnectorValueKind.Text, value ?? throw new ArgumentNullException(nameof(value)));

    public static ConnectorValue Decimal(decimal value) => new(ConnectorValueKind.Decimal, value);

    public static ConnectorValue Bool(bool value) => new(ConnectorValueKind.Bool, value);

    public static ConnectorValue Bytes(byte[] value) => new(ConnectorValueKind.Bytes, value ?? throw new ArgumentNullException(nameof(value)));

    public static ConnectorValue Bag(IReadOnlyList<ConnectorValue> items) => new(ConnectorValueKind.Bag, items ?? throw new ArgumentNullException(nameof(items)));

    public string AsText() => _value switch
    {
        string s => s,
        decimal d => d.ToString(CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        _ => throw WrongKind(ConnectorValueKind.Text),
    };

    public decimal AsDecimal() => _value is decimal d ? d : throw WrongKind(ConnectorValueKind.Decimal);

    public bool AsBool() => _value is bool b ? b : throw WrongKind(ConnectorValueKind.Bool);

    public byte[] AsBytes() => _value is byte[] bytes ? bytes : throw WrongKind(ConnectorValueKind.Bytes);

    public IReadOnlyList<ConnectorValue> AsBag() => _value is IReadOnlyList<ConnectorValue> bag ? bag : throw WrongKind(ConnectorValueKind.Bag);

    private InvalidOperationException WrongKind(ConnectorValueKind wanted) => new($"Connector value is {Kind}, not {wanted}.");
}

/// <summary>
/// Exactly one of Value and Error is set.
/// </summary>
public sealed class ConnectorResult
{
    private ConnectorResult(ConnectorValue? value, ConnectorError? error)
    {
        Value = value;
        Error = error;
    }

    public bool IsSuccess => Error is null;

    public ConnectorValue? Value { get; }

    public ConnectorError? Error { get; }

    public static ConnectorResult Ok(ConnectorValue value) => new(value ?? throw new ArgumentNullException(nameof(value)), null);

    public static ConnectorResult Fail(ConnectorError error) => new(null, error ?? throw new ArgumentNullException(nameof(error)));
}

/// <summary>
/// A connector failure: one of <see cref="ConnectorErrorCodes"/>, the connector that raised it and
/// the slots its message template reads.
/// </summary>
public sealed record ConnectorError(string Code, string Source, IReadOnlyDictionary<string, object?> Slots);

/// <summary>
/// Raised before a failed call is given up.
/// </summary>
public sealed class RecoveryRequestedEventArgs(ConnectorError error) : EventArgs
{
    public ConnectorError Error { get; } = error;
}

public sealed class ConnectorRegisteredEventArgs : EventArgs;

/// <summary>
/// Sends the HTTP requests of a connector; the streaming form returns as soon as the headers are read.
/// </summary>
public interface IConnectorTransport
{
    Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct);

    Task<HttpResponseMessage> SendStreamingAsync(HttpRequestMessage request, CancellationToken ct);
}
