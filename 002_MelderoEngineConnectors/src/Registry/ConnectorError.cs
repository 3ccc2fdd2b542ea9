/*
 * String error codes that connectors report, and the value-type names used in connector
 * signatures, serialized as JSON by member name.
 */
using Meldero.Build;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Meldero.Engine.Connectors.Registry;

public static class ConnectorErrorCodes
{
    public const string ConnectorNotRegistered = "E5001-CONNECTOR-NOT-REGISTERED";

    public const string ConnectorFunctionUnknown = "E5002-CONNECTOR-FUNCTION-UNKNOWN";

    public const string ConnectorTransientFailure = "E5003-CONNECTOR-TRANSIENT-FAILURE";

    public const string CurrencyNoRate = "E7003-CURRENCY-NO-RATE";

    public const string CurrencyStaleCache = "W5001-CURRENCY-STALE-CACHE";
}

[ReactorObfuscation ( Exclude = true )]
[JsonConverter ( typeof ( StringEnumConverter ) )]
public enum ConnectorTypeName
{
    Int,
    BigInt,
    Num,
    BigRational,
    Real,
    Complex,
    Bool,
    Text,
    Date,
    Time,
    DateTime,
    Duration,
    Bag,
    Quantity,
    Measured,
    Any
}
