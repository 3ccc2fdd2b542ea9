/*
 * Holds a named sequence as it is read from and written to JSON: its parameters, a body of IR
 * statements and optional library metadata. These classes carry no kind of their own; only the
 * statements and expressions inside them go through the kind converters. Optional parts are left
 * out of the JSON when null.
 */
using Newtonsoft.Json;

namespace Meldero.Engine.Leibniz.Ir;

/// <summary>
/// A named sequence: its parameters, body and library metadata.
/// </summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class SequenceDefinition
{
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Null when the sequence declares no parameters.</summary>
    [JsonProperty("params", NullValueHandling = NullValueHandling.Ignore)]
    public List<SequenceParameter>? Params { get; set; }

    /// <summary>
    /// Starts as an empty list; each statement is built from its "kind", so one unknown kind makes
    /// the whole read fail.
    /// </summary>
    [JsonProperty("body")]
    public List<IrStatement> Body { get; set; } = new();

    [JsonProperty("metadata", NullValueHandling = NullValueHandling.Ignore)]
    public SequenceMetadata? Metadata { get; set; }
}

/// <summary>A declared parameter; a null Default makes it required.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class SequenceParameter
{
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("asType", NullValueHandling = NullValueHandling.Ignore)]
    public string? AsType { get; set; }

    /// <summary>
    /// Read by kind like any other IrExpression, so a default is stored as an expression node, not
    /// as a computed value.
    /// </summary>
    [JsonProperty("default", NullValueHandling = NullValueHandling.Ignore)]
    public IrExpression? Default { get; set; }
}

/// <summary>Library metadata of a sequence.</summary>
[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class SequenceMetadata
{
    [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
    public string? Description { get; set; }

    [JsonProperty("category", NullValueHandling = NullValueHandling.Ignore)]
    public string? Category { get; set; }

    /// <summary>
    /// Null and an empty list differ: null drops "tags" from the JSON, while an empty list writes
    /// [].
    /// </summary>
    [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)]
    public List<string>? Tags { get; set; }

    [JsonProperty("author", NullValueHandling = NullValueHandling.Ignore)]
    public SequenceAuthor? Author { get; set; }

    [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
    public string? Version { get; set; }
}

[global::Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed class SequenceAuthor
{
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    public string? Name { get; set; }

    [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
    public string? Email { get; set; }

    [JsonProperty("org", NullValueHandling = NullValueHandling.Ignore)]
    public string? Org { get; set; }
}
