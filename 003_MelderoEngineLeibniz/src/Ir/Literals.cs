/*
 * Declares the literal node types of the IR, each an IrExpression with its own kind. Scalar
 * literals keep their value as the source string rather than as a parsed number, date or amount,
 * so the text passes through JSON unchanged. MoneyLiteral, QuantityLiteral and DurationLiteral
 * pair that text with a separate currency or unit string. Bags hold further expressions, and a
 * named bag entry is itself an expression node.
 */
using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

/// <summary>
/// Number literal kept as its source text; Type names the numeric kind ("Int", "BigInt", "Num",
/// "BigRational").
/// </summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class NumberLiteral : IrExpression
{
    public const string KindValue = "NumberLiteral";

    public override string Kind => KindValue;

    /// <summary>
    /// Stored as text, not as a number, so a value such as 0.1 or a very long integer is never
    /// rounded through a double when it is read or written.
    /// </summary>
    [JsonProperty("value")]
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Becomes "Num" when the JSON has no "type" property.
    /// </summary>
    [JsonProperty("type")]
    public string Type { get; set; } = "Num";
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class BoolLiteral : IrExpression
{
    public const string KindValue = "BoolLiteral";

    public override string Kind => KindValue;

    [JsonProperty("value")]
    public bool Value { get; set; }
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class TextLiteral : IrExpression
{
    public const string KindValue = "TextLiteral";

    public override string Kind => KindValue;

    [JsonProperty("value")]
    public string Value { get; set; } = string.Empty;
}

/// <summary>Date literal in ISO form (yyyy-MM-dd).</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class DateLiteral : IrExpression
{
    public const string KindValue = "DateLiteral";

    public override string Kind => KindValue;

    /// <summary>
    /// Stays a string: IrKindConverter and IrJson both turn off date parsing, so Newtonsoft does
    /// not turn an ISO date string into a DateTime while reading.
    /// </summary>
    [JsonProperty("value")]
    public string Value { get; set; } = string.Empty;
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class TimeLiteral : IrExpression
{
    public const string KindValue = "TimeLiteral";

    public override string Kind => KindValue;

    [JsonProperty("value")]
    public string Value { get; set; } = string.Empty;
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class MoneyLiteral : IrExpression
{
    public const string KindValue = "MoneyLiteral";

    public override string Kind => KindValue;

    /// <summary>
    /// The amount and the currency are separate strings, and this class parses neither of them.
    /// </summary>
    [JsonProperty("value")]
    public string Value { get; set; } = string.Empty;

    [JsonProperty("currency")]
    public string Currency { get; set; } = string.Empty;
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class QuantityLiteral : IrExpression
{
    public const string KindValue = "QuantityLiteral";

    public override string Kind => KindValue;

    [JsonProperty("value")]
    public string Value { get; set; } = string.Empty;

    [JsonProperty("unitExpression")]
    public string UnitExpression { get; set; } = string.Empty;
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class DurationLiteral : IrExpression
{
    public const string KindValue = "DurationLiteral";

    public override string Kind => KindValue;

    [JsonProperty("value")]
    public string Value { get; set; } = string.Empty;

    [JsonProperty("unit")]
    public string Unit { get; set; } = string.Empty;
}

/// <summary>Bag (list) literal; an element may be a <see cref="BagNamedElement"/>.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class BagLiteral : IrExpression
{
    public const string KindValue = "BagLiteral";

    public override string Kind => KindValue;

    /// <summary>
    /// Positional entries and BagNamedElement entries can be mixed in this one list.
    /// </summary>
    [JsonProperty("elements")]
    public List<IrExpression> Elements { get; set; } = new();
}

/// <summary>A named bag entry: its name and value expression.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class BagNamedElement : IrExpression
{
    /// <summary>
    /// Because it is an IrExpression, this node has its own kind and can be read anywhere an
    /// expression is expected; nothing in the type ties it to a bag.
    /// </summary>
    public const string KindValue = "BagNamedElement";

    public override string Kind => KindValue;

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("expression")]
    public IrExpression Expression { get; set; } = null!;
}
