using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Meldero.Build;
namespace Meldero.Engine.Tape.Persistence;

/// <summary>RFC 6902 JSON-Patch document: an ordered operation list.</summary>
[JsonConverter(typeof(JsonPatchDocumentConverter))]
[ReactorObfuscation(Exclude = true)]
public sealed class JsonPatchDocument
{
    public JsonPatchDocument()
    {
    }

    /// <summary>
    /// Operations are copied into this document's own list; the source sequence is not kept.
    /// </summary>
    public JsonPatchDocument(IEnumerable<JsonPatchOperation> operations)
    {
        this.Operations.AddRange(operations);
    }

    /// <summary>The ordered operation list.</summary>
    public List<JsonPatchOperation> Operations { get; } = new();

    /// <summary>Adds a fluent replace operation.</summary>
    public JsonPatchDocument Replace(string path, JToken value)
    {
        this.Operations.Add(new JsonPatchOperation("replace", path, value));
        return this;
    }

    /// <summary>Adds a fluent add operation.</summary>
    public JsonPatchDocument Add(string path, JToken value)
    {
        this.Operations.Add(new JsonPatchOperation("add", path, value));
        return this;
    }

    /// <summary>Adds a fluent remove operation.</summary>
    public JsonPatchDocument Remove(string path)
    {
        this.Operations.Add(new JsonPatchOperation("remove", path, null));
        return this;
    }

    /// <summary>
    /// Applies the document to a deep clone of <paramref name="target"/> and
    /// returns the mutated clone (RFC 6902 semantics).
    /// </summary>
    public JToken Apply(JToken target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // The caller's token is never mutated; a failure partway through leaves it untouched.
        JToken current = target.DeepClone();
        foreach (var op in this.Operations)
        {
            // Operations run in order on the running result; a throwing op aborts the whole
            // document, so no partial result is returned.
            current = JsonPatchApplier.Apply(current, op);
        }

        return current;
    }
}
