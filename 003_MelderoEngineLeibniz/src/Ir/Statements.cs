/*
 * Declares the statement node types of the IR, each deriving from IrStatement and so also carrying
 * the source line, source text, comment and tape annotation. As with expressions, each class pairs
 * a KindValue constant with Kind. IrKindConverter picks the class by that string when reading
 * JSON, so it must be unique among IrStatement subclasses. Statements hold expression trees for
 * their values and VariableReference nodes for their named targets. Optional parts are nullable
 * and are left out of the JSON when null.
 */
using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

/// <summary>
/// `expression -> target` or `expression -> target(index)`, optionally `AS` a type or format.
/// </summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class AssignmentStatement : IrStatement
{
    public const string KindValue = "AssignmentStatement";

    public override string Kind => KindValue;

    [JsonProperty("target")]
    public VariableReference Target { get; set; } = null!;

    /// <summary>
    /// Null for `-&gt; target`; holds the index expression for `-&gt; target(index)`.
    /// </summary>
    [JsonProperty("targetIndex", NullValueHandling = NullValueHandling.Ignore)]
    public IrExpression? TargetIndex { get; set; }

    [JsonProperty("expression")]
    public IrExpression Expression { get; set; } = null!;

    /// <summary>
    /// AsTarget and AsKind are separate optional strings; a null AsTarget means the statement has
    /// no AS clause.
    /// </summary>
    [JsonProperty("asTarget", NullValueHandling = NullValueHandling.Ignore)]
    public string? AsTarget { get; set; }

    [JsonProperty("asKind", NullValueHandling = NullValueHandling.Ignore)]
    public string? AsKind { get; set; }
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class ExpressionStatement : IrStatement
{
    /// <summary>
    /// ExpressionStatement, DisplayStatement, PrintStatement and OutStatement share exactly this
    /// shape; only the kind string tells them apart in JSON.
    /// </summary>
    public const string KindValue = "ExpressionStatement";

    public override string Kind => KindValue;

    [JsonProperty("expression")]
    public IrExpression Expression { get; set; } = null!;
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class DisplayStatement : IrStatement
{
    public const string KindValue = "DisplayStatement";

    public override string Kind => KindValue;

    [JsonProperty("expression")]
    public IrExpression Expression { get; set; } = null!;
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class PrintStatement : IrStatement
{
    public const string KindValue = "PrintStatement";

    public override string Kind => KindValue;

    [JsonProperty("expression")]
    public IrExpression Expression { get; set; } = null!;
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class OutStatement : IrStatement
{
    public const string KindValue = "OutStatement";

    public override string Kind => KindValue;

    [JsonProperty("expression")]
    public IrExpression Expression { get; set; } = null!;
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class PromptStatement : IrStatement
{
    public const string KindValue = "PromptStatement";

    public override string Kind => KindValue;

    /// <summary>
    /// PromptText and ExpectedType are optional; Target is the only required field besides the
    /// shared ones.
    /// </summary>
    [JsonProperty("promptText", NullValueHandling = NullValueHandling.Ignore)]
    public string? PromptText { get; set; }

    [JsonProperty("target")]
    public VariableReference Target { get; set; } = null!;

    [JsonProperty("expectedType", NullValueHandling = NullValueHandling.Ignore)]
    public string? ExpectedType { get; set; }
}

/// <summary>`STO expression -> slot`.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class StoStatement : IrStatement
{
    public const string KindValue = "StoStatement";

    public override string Kind => KindValue;

    [JsonProperty("expression")]
    public IrExpression Expression { get; set; } = null!;

    /// <summary>
    /// The slot is a name string, not an expression.
    /// </summary>
    [JsonProperty("slot")]
    public string Slot { get; set; } = string.Empty;
}

/// <summary>`RCL slot [-> target]`.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class RclStatement : IrStatement
{
    public const string KindValue = "RclStatement";

    public override string Kind => KindValue;

    [JsonProperty("slot")]
    public string Slot { get; set; } = string.Empty;

    /// <summary>
    /// Null for a bare `RCL slot` that names no destination.
    /// </summary>
    [JsonProperty("target", NullValueHandling = NullValueHandling.Ignore)]
    public VariableReference? Target { get; set; }
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class CommandCallStatement : IrStatement
{
    public const string KindValue = "CommandCallStatement";

    public override string Kind => KindValue;

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Null rather than empty when left out, unlike FunctionCall.Args, so code reading it has to
    /// allow for null.
    /// </summary>
    [JsonProperty("args", NullValueHandling = NullValueHandling.Ignore)]
    public List<IrExpression>? Args { get; set; }
}

/// <summary>Call of a connector function, optionally storing the answer in Target.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class ApiCallStatement : IrStatement
{
    public const string KindValue = "ApiCallStatement";

    public override string Kind => KindValue;

    /// <summary>
    /// Connector and Function name the call as two strings; Target stays null when the answer is
    /// not stored.
    /// </summary>
    [JsonProperty("connector")]
    public string Connector { get; set; } = string.Empty;

    [JsonProperty("function")]
    public string Function { get; set; } = string.Empty;

    [JsonProperty("args", NullValueHandling = NullValueHandling.Ignore)]
    public List<IrExpression>? Args { get; set; }

    [JsonProperty("target", NullValueHandling = NullValueHandling.Ignore)]
    public VariableReference? Target { get; set; }
}

/// <summary>`CALL sequence(args) [-> target]`.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class CallStatement : IrStatement
{
    public const string KindValue = "CallStatement";

    public override string Kind => KindValue;

    [JsonProperty("sequenceName")]
    public string SequenceName { get; set; } = string.Empty;

    /// <summary>
    /// Args and Target are each null when left out of the statement.
    /// </summary>
    [JsonProperty("args", NullValueHandling = NullValueHandling.Ignore)]
    public List<IrExpression>? Args { get; set; }

    [JsonProperty("target", NullValueHandling = NullValueHandling.Ignore)]
    public VariableReference? Target { get; set; }
}

/// <summary>RETURN with an optional value; a bare RETURN yields the current program value.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class ReturnStatement : IrStatement
{
    public const string KindValue = "ReturnStatement";

    public override string Kind => KindValue;

    /// <summary>
    /// Omitted from the JSON when null, and it reads back as null when absent, which is the bare
    /// RETURN form.
    /// </summary>
    [JsonProperty("expression", NullValueHandling = NullValueHandling.Ignore)]
    public IrExpression? Expression { get; set; }
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class JumpStatement : IrStatement
{
    public const string KindValue = "JumpStatement";

    public override string Kind => KindValue;

    /// <summary>
    /// JumpStatement and CheckpointStatement have the same single Label field and differ only by
    /// their kind.
    /// </summary>
    [JsonProperty("label")]
    public string Label { get; set; } = string.Empty;
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class CheckpointStatement : IrStatement
{
    public const string KindValue = "CheckpointStatement";

    public override string Kind => KindValue;

    [JsonProperty("label")]
    public string Label { get; set; } = string.Empty;
}
