/*
 * Async key-value secret storage, plus the recovery modes a connector may declare, whose JSON form
 * uses the lowercase hyphenated EnumMember values.
 */
using Meldero.Build;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Meldero.Engine.Connectors.Registry;

public interface ISecretStore
{
    /// <summary>
    /// The string? result leaves room for a key with no stored value.
    /// </summary>
    Task<string?> ReadAsync ( string key, CancellationToken ct );

    Task WriteAsync ( string key, string value, CancellationToken ct );

    Task DeleteAsync ( string key, CancellationToken ct );

    Task<IReadOnlyList<string>> EnumerateKeysAsync ( CancellationToken ct );
}

[ReactorObfuscation ( Exclude = true )]
[JsonConverter ( typeof ( StringEnumConverter ) )]
public enum ConnectorRecoveryMode
{
    [EnumMember ( Value = "stop" )]
    Stop,

    [EnumMember ( Value = "retry" )]
    Retry,

    [EnumMember ( Value = "enter-value" )]
    EnterValue,

    [EnumMember ( Value = "stop-or-enter-value" )]
    StopOrEnterValue,

    [EnumMember ( Value = "stop-retry-enter-value" )]
    StopRetryEnterValue
}
