/*
 * Declares the expression node types of the IR tree, each deriving from IrExpression and read and
 * written as JSON with Newtonsoft. Every class pairs a KindValue constant with a Kind that returns
 * it. That string is the "kind" discriminator IrKindConverter matches to choose which class to
 * build before it fills in the properties. Child expressions nest through IrExpression-typed
 * properties, so one expression is a tree. Children initialised to null! have no default and stay
 * null unless set in code or present in the JSON.
 */
using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class VariableReference : IrExpression
{
    /// <summary>
    /// Must stay unique among IrExpression subclasses: the converter builds its kind table from one
    /// parameterless instance of each, and a repeated value makes building that table throw.
    /// </summary>
    public const string KindValue = "VariableReference";

    public override string Kind => KindValue;

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;
}

/// <summary>An identifier resolved through a phrase binding; keeps the source identifier.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class PhraseBinding : IrExpression
{
    public const string KindValue = "PhraseBinding";

    public override string Kind => KindValue;

    [JsonProperty("phrase")]
    public string Phrase { get; set; } = string.Empty;

    [JsonProperty("boundIdentifier")]
    public string BoundIdentifier { get; set; } = string.Empty;
}

/// <summary>Ans (current result) or Ans[Index] (an earlier one).</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class AnsReference : IrExpression
{
    public const string KindValue = "AnsReference";

    public override string Kind => KindValue;

    [JsonProperty("isCurrent")]
    public bool IsCurrent { get; set; }

    /// <summary>
    /// Index is left out of the JSON when null, and it reads back as null when the property is
    /// absent.
    /// </summary>
    [JsonProperty("index", NullValueHandling = NullValueHandling.Ignore)]
    public int? Index { get; set; }
}

/// <summary>Unary operator by its source spelling ("-", "+", "NOT").</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class UnaryOperator : IrExpression
{
    public const string KindValue = "UnaryOperator";

    public override string Kind => KindValue;

    /// <summary>
    /// Op is free text; nothing in this class restricts it to the spellings named above.
    /// </summary>
    [JsonProperty("op")]
    public string Op { get; set; } = string.Empty;

    [JsonProperty("operand")]
    public IrExpression Operand { get; set; } = null!;
}

/// <summary>Binary operator by its source spelling ("+", "*", "^", "AND", ...).</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class BinaryOperator : IrExpression
{
    public const string KindValue = "BinaryOperator";

    public override string Kind => KindValue;

    [JsonProperty("op")]
    public string Op { get; set; } = string.Empty;

    [JsonProperty("left")]
    public IrExpression Left { get; set; } = null!;

    [JsonProperty("right")]
    public IrExpression Right { get; set; } = null!;
}

/// <summary>Conditional expression; only the chosen branch is evaluated.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class IfExpression : IrExpression
{
    public const string KindValue = "IfExpression";

    public override string Kind => KindValue;

    [JsonProperty("condition")]
    public IrExpression Condition { get; set; } = null!;

    /// <summary>
    /// Both branches are stored in the node, even though only one of them is evaluated.
    /// </summary>
    [JsonProperty("whenTrue")]
    public IrExpression WhenTrue { get; set; } = null!;

    [JsonProperty("whenFalse")]
    public IrExpression WhenFalse { get; set; } = null!;
}

/// <summary>`operand AS target`: a type or format coercion.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class AsConversion : IrExpression
{
    public const string KindValue = "AsConversion";

    public override string Kind => KindValue;

    [JsonProperty("operand")]
    public IrExpression Operand { get; set; } = null!;

    /// <summary>
    /// Target is a plain string, not an expression; TargetKind is optional and is omitted from the
    /// JSON when null.
    /// </summary>
    [JsonProperty("target")]
    public string Target { get; set; } = string.Empty;

    [JsonProperty("targetKind", NullValueHandling = NullValueHandling.Ignore)]
    public string? TargetKind { get; set; }
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class FunctionCall : IrExpression
{
    public const string KindValue = "FunctionCall";

    public override string Kind => KindValue;

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list, so a call read from JSON without "args" has zero arguments rather
    /// than a null list; CommandCallStatement and CallStatement use null instead.
    /// </summary>
    [JsonProperty("args")]
    public List<IrExpression> Args { get; set; } = new();
}

/// <summary>`receiver[index]`: a bag element by position or by name.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class IndexExpression : IrExpression
{
    public const string KindValue = "IndexExpression";

    public override string Kind => KindValue;

    [JsonProperty("receiver")]
    public IrExpression Receiver { get; set; } = null!;

    /// <summary>
    /// The index is a full expression, so a position and a name are both carried as expressions;
    /// this node does not record which of the two it is.
    /// </summary>
    [JsonProperty("index")]
    public IrExpression Index { get; set; } = null!;
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class PropertyAccess : IrExpression
{
    public const string KindValue = "PropertyAccess";

    public override string Kind => KindValue;

    [JsonProperty("receiver")]
    public IrExpression Receiver { get; set; } = null!;

    [JsonProperty("property")]
    public string Property { get; set; } = string.Empty;
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class DottedMethodCall : IrExpression
{
    public const string KindValue = "DottedMethodCall";

    public override string Kind => KindValue;

    [JsonProperty("receiver")]
    public IrExpression Receiver { get; set; } = null!;

    /// <summary>
    /// Method is a plain string, unlike Receiver and Args; Args defaults to an empty list, as in
    /// FunctionCall.
    /// </summary>
    [JsonProperty("method")]
    public string Method { get; set; } = string.Empty;

    [JsonProperty("args")]
    public List<IrExpression> Args { get; set; } = new();
}

/// <summary>Inclusive `from .. to` range, as a loop count.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class RangeExpression : IrExpression
{
    public const string KindValue = "RangeExpression";

    public override string Kind => KindValue;

    [JsonProperty("from")]
    public IrExpression From { get; set; } = null!;

    [JsonProperty("to")]
    public IrExpression To { get; set; } = null!;
}
