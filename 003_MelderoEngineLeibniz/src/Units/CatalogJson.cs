using Newtonsoft.Json.Linq;

namespace Meldero.Engine.Leibniz.Units;

/// <summary>
/// The embedded <c>Catalog.json</c> unit catalogue, loaded once and shared by the unit catalogue
/// and registry. Edit that resource, never a hand list.
/// </summary>
internal static class CatalogJson
{
    /// <summary>
    /// Must match the LogicalName given to the embedded resource.
    /// </summary>
    private const string ResourceName = "Meldero.Engine.Leibniz.Units.Catalog.json";

    /// <summary>
    /// Lazy's default thread-safe mode parses the resource once. A load failure is cached and
    /// rethrown on every later call.
    /// </summary>
    private static readonly Lazy<JObject> Root = new(LoadRoot);

    public static JObject Load() => Root.Value;

    private static JObject LoadRoot()
    {
        using Stream stream = typeof(CatalogJson).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded unit catalogue resource '{ResourceName}' was not found. Check the EmbeddedResource/LogicalName in Meldero.Engine.Leibniz.csproj.");
        using StreamReader reader = new(stream);
        return JObject.Parse(reader.ReadToEnd());
    }
}
