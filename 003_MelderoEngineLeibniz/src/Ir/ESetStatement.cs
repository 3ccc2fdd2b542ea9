using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

/// <summary>
/// Environment setting assignment statement. Optional `value` is an
/// expression producing the new value; optional `readOnly` flags the setting.
/// </summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class ESetStatement : IrStatement
{
    public const string KindValue = "ESetStatement";

    public override string Kind => KindValue;

    /// <summary>
    /// Name of the environment setting being set.
    /// </summary>
    [JsonProperty("settingName")]
    public string SettingName { get; set; } = string.Empty;

    /// <summary>
    /// Optional value expression to set. Omitted from JSON when null.
    /// </summary>
    [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
    public IrExpression? Value { get; set; }

    /// <summary>
    /// Optional read-only flag. Omitted from JSON when null.
    /// </summary>
    [JsonProperty("readOnly", NullValueHandling = NullValueHandling.Ignore)]
    public bool? ReadOnly { get; set; }
}
