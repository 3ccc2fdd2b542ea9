using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Meldero.Engine.Tape.Schemas;

/// <summary>
/// Compile-time metadata and embedded JSON resource accessor for the skin /
/// panel-layout schema. The schema content is stored as an embedded resource
/// and accessed at runtime through the assembly manifest resource stream.
/// </summary>
public static class SkinSchema
{
    public const string Version = "1.0";

    /// <summary>
    /// The name is fixed by the namespace and file name; renaming either makes ReadSchemaJson
    /// throw.
    /// </summary>
    private const string ResourceName = "Meldero.Engine.Tape.Schemas.skin-1.0.json";

    /// <summary>Reads the embedded skin-1.0.json resource via the assembly manifest resource stream.</summary>
    public static string ReadSchemaJson()
    {
        using Stream? stream = typeof(SkinSchema).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded skin schema '{ResourceName}' was not found in the assembly manifest.");
        using StreamReader reader = new(stream);
        // StreamReader uses UTF-8 by default and detects a byte-order mark if one is present.
        return reader.ReadToEnd();
    }

    public static string ManifestResourceName => ResourceName;

    /// <summary>
    /// This lists every embedded resource in the assembly, which helps when the schema lookup
    /// fails.
    /// </summary>
    public static IReadOnlyList<string> AllResourceNames() => [.. typeof(SkinSchema).Assembly.GetManifestResourceNames()];
}
