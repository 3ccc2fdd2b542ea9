using System.Security.Cryptography;
using System.Text;
using Meldero.Engine.Leibniz.Ir;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldero.Desktop.Library;

/// <summary>
/// The pack file: a JSON object of kind "catena-pack" holding sequence files. A plain pack
/// (.catpack) is sequences only; an executable pack (.castexec) also carries the SHA-256 digest of
/// its sequences and a signature slot for its publisher.
/// </summary>
public static class LibraryPack
{
    public const string Kind = "catena-pack";
    public const string PlainExtension = ".catpack";
    public const string ExecutableExtension = ".castexec";

    public static byte[] Write(IEnumerable<CatenaSequenceFile> files, bool executable)
    {
        var sequences = new JArray(files.Select(f => JObject.Parse(IrJson.Serialize(f))));
        var pack = new JObject { ["kind"] = Kind, ["executable"] = executable, ["sequences"] = sequences };
        if (executable)
        {
            pack["digest"] = Digest(sequences);
            pack["signature"] = null;
        }
        return Encoding.UTF8.GetBytes(pack.ToString(Formatting.Indented));
    }

    /// <summary>The pack in the stream, or null when the stream is not a pack.</summary>
    public static JObject? Read(Stream stream)
    {
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
            var pack = JObject.Parse(reader.ReadToEnd());
            return (string?)pack["kind"] == Kind && pack["sequences"] is JArray ? pack : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static bool IsExecutable(JObject pack) => (bool?)pack["executable"] == true;

    public static bool DigestMatches(JObject pack) => (string?)pack["digest"] == Digest((JArray)pack["sequences"]!);

    /// <summary>The pack's sequence files; an entry that is not a sequence file is null.</summary>
    public static IReadOnlyList<CatenaSequenceFile?> Sequences(JObject pack)
        => ((JArray)pack["sequences"]!).Select(ReadFile).ToList();

    public static CatenaSequenceFile? ReadFile(JToken token)
    {
        try
        {
            return IrJson.Deserialize<IrDocument>(token.ToString(Formatting.None)) is CatenaSequenceFile { Sequence: not null } file ? file : null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private static string Digest(JArray sequences)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sequences.ToString(Formatting.None))));
}
