/*
 * Applies one JSON-Patch operation to a Newtonsoft token tree in place and returns the root to
 * keep using, which is a new token only when add, replace, move or copy target the empty pointer.
 * Apply picks a method by the op name. Add, remove and replace use ResolveParent to find the
 * container of the pointer's last segment, while move, copy and test read a value through
 * ResolveToken. Errors throw JsonPatchException, and changes already made to the tree stay in
 * place.
 */
using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Tape.Persistence;

/// <summary>
/// Pure RFC 6902 application onto a mutable <see cref="JObject"/> tree. Each op
/// resolves its pointer, mutates the tree, and returns the (possibly-replaced)
/// root.
/// </summary>
internal static class JsonPatchApplier
{
    /// <summary>
    /// Each op checks only the fields it needs, so a remove with a stray value is accepted and an
    /// unknown op name throws.
    /// </summary>
    public static JToken Apply(JToken root, JsonPatchOperation op) => op.Op switch
    {
        "add" => Add(root, op.Path, RequireValue(op)),
        "remove" => Remove(root, op.Path),
        "replace" => Replace(root, op.Path, RequireValue(op)),
        "move" => Move(root, RequireFrom(op), op.Path),
        "copy" => Copy(root, RequireFrom(op), op.Path),
        "test" => Test(root, op.Path, RequireValue(op)),
        _ => throw new JsonPatchException($"Unsupported JSON-Patch op '{op.Op}'."),
    };

    private static JToken Add(JToken root, string path, JToken value)
    {
        // An empty path means the whole document, so the cloned value becomes the new root and the
        // old tree is dropped.
        var (parent, key, isRoot) = ResolveParent(root, path);
        if (isRoot)
        {
            // Values are cloned so the tree never shares a token with the operation's Value, and a
            // later change to the tree cannot alter the operation.
            return value.DeepClone();
        }

        switch (parent)
        {
            case JObject obj:
                // On an object, add overwrites an existing member of the same name instead of
                // failing.
                obj[key] = value.DeepClone();
                return root;
            case JArray arr:
                InsertIntoArray(arr, key, value.DeepClone());
                return root;
            default:
                throw new JsonPatchException($"Cannot add to a non-container at '{path}'.");
        }
    }

    private static JToken Remove(JToken root, string path)
    {
        var (parent, key, isRoot) = ResolveParent(root, path);
        if (isRoot)
        {
            throw new JsonPatchException("Cannot remove the whole document.");
        }

        switch (parent)
        {
            case JObject obj:
                if (!obj.Remove(key))
                {
                    throw new JsonPatchException($"No member '{key}' to remove at '{path}'.");
                }
                return root;
            case JArray arr:
                // Removing from an array needs an existing index: with three elements only 0 to 2
                // pass, and '-' fails to parse.
                var idx = ParseExistingArrayIndex(arr, key, path);
                arr.RemoveAt(idx);
                return root;
            default:
                throw new JsonPatchException($"Cannot remove from a non-container at '{path}'.");
        }
    }

    private static JToken Replace(JToken root, string path, JToken value)
    {
        var (parent, key, isRoot) = ResolveParent(root, path);
        if (isRoot)
        {
            return value.DeepClone();
        }

        switch (parent)
        {
            case JObject obj:
                // A JSON null member is a JValue, not a C# null, so only an absent member fails
                // here.
                if (obj[key] is null)
                {
                    throw new JsonPatchException($"No member '{key}' to replace at '{path}'.");
                }
                obj[key] = value.DeepClone();
                return root;
            case JArray arr:
                var idx = ParseExistingArrayIndex(arr, key, path);
                arr[idx] = value.DeepClone();
                return root;
            default:
                throw new JsonPatchException($"Cannot replace in a non-container at '{path}'.");
        }
    }

    private static JToken Move(JToken root, string from, string path)
    {
        // The source is cloned before removal, and the target is resolved against the shortened
        // tree: for [a,b,c], moving /0 to /2 first gives [b,c], then inserts at 2 to give [b,c,a].
        var moved = ResolveToken(root, from)?.DeepClone()
            ?? throw new JsonPatchException($"No value at 'from' pointer '{from}'.");
        root = Remove(root, from);
        return Add(root, path, moved);
    }

    private static JToken Copy(JToken root, string from, string path)
    {
        var copied = ResolveToken(root, from)?.DeepClone()
            ?? throw new JsonPatchException($"No value at 'from' pointer '{from}'.");
        return Add(root, path, copied);
    }

    private static JToken Test(JToken root, string path, JToken value)
    {
        var current = ResolveToken(root, path)
            ?? throw new JsonPatchException($"No value at 'test' pointer '{path}'.");
        if (!JToken.DeepEquals(current, value))
        {
            throw new JsonPatchException($"JSON-Patch 'test' failed at '{path}'.");
        }
        return root;
    }

    private static void InsertIntoArray(JArray array, string key, JToken value)
    {
        // '-' appends, and an index may equal Count to append, so with three elements 0 to 3 pass
        // and 4 throws.
        if (key == "-")
        {
            array.Add(value);
            return;
        }

        var index = ParseArrayIndex(key);
        if (index < 0 || index > array.Count)
        {
            throw new JsonPatchException($"Array index {index} out of range for add.");
        }
        array.Insert(index, value);
    }

    private static (JToken? Parent, string Key, bool IsRoot) ResolveParent(JToken root, string path)
    {
        // Every segment but the last must resolve or this throws, and the last is returned
        // unresolved for the caller to create or change; for '/a/0/b' the parent is the token at
        // /a/0 and the key is 'b'.
        var segments = ParsePointer(path);
        if (segments.Count == 0)
        {
            return (root, string.Empty, true);
        }

        JToken? current = root;
        for (var i = 0; i < segments.Count - 1; i++)
        {
            current = Step(current, segments[i], path);
        }
        return (current, segments[^1], false);
    }

    private static JToken? ResolveToken(JToken root, string path)
    {
        // A missing step gives null instead of throwing, so each caller words its own error, and
        // the empty pointer gives the root.
        JToken? current = root;
        foreach (var segment in ParsePointer(path))
        {
            current = StepOrNull(current, segment);
            if (current is null)
            {
                return null;
            }
        }
        return current;
    }

    private static JToken Step(JToken? current, string segment, string path)
        => StepOrNull(current, segment)
           ?? throw new JsonPatchException($"Pointer '{path}' does not resolve at '{segment}'.");

    /// <summary>
    /// An array segment must parse to an in-range index, so '-', an out-of-range number or a step
    /// into a scalar gives null.
    /// </summary>
    private static JToken? StepOrNull(JToken? current, string segment) => current switch
    {
        JObject obj => obj[segment],
        JArray arr when int.TryParse(segment, out var i) && i >= 0 && i < arr.Count => arr[i],
        _ => null,
    };

    private static int ParseExistingArrayIndex(JArray array, string key, string path)
    {
        var index = ParseArrayIndex(key);
        if (index < 0 || index >= array.Count)
        {
            throw new JsonPatchException($"Array index {index} out of range at '{path}'.");
        }
        return index;
    }

    private static int ParseArrayIndex(string key)
        => int.TryParse(key, out var i) ? i : throw new JsonPatchException($"'{key}' is not a valid array index.");

    /// <summary>
    /// The empty string is the whole document, and '/' alone gives one empty-named segment. Each
    /// segment is unescaped ~1 before ~0, so '~01' becomes '~1' and not '/'.
    /// </summary>
    private static List<string> ParsePointer(string pointer)
    {
        if (pointer.Length == 0)
        {
            return [];
        }
        if (pointer[0] != '/')
        {
            throw new JsonPatchException($"JSON pointer '{pointer}' must start with '/'.");
        }
        var raw = pointer[1..].Split('/');
        var segments = new List<string>(raw.Length);
        foreach (var s in raw)
        {
            segments.Add(s.Replace("~1", "/").Replace("~0", "~"));
        }
        return segments;
    }

    private static JToken RequireValue(JsonPatchOperation op)
        => op.Value ?? throw new JsonPatchException($"Operation '{op.Op}' requires a 'value'.");

    private static string RequireFrom(JsonPatchOperation op)
        => op.From ?? throw new JsonPatchException($"Operation '{op.Op}' requires a 'from'.");
}
