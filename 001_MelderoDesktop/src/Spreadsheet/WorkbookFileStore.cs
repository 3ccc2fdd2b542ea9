using Meldero.Engine.Spreadsheet.Persistence;
using Newtonsoft.Json;

namespace Meldero.Desktop.Spreadsheet;

/// <summary>
/// Reads and writes workbook documents (004's <see cref="WorkbookDocument"/> as JSON) and keeps the
/// folder the autosave lives in.
/// </summary>
public sealed class WorkbookFileStore
{
    /// <summary>The extension of a saved workbook.</summary>
    public const string Extension = ".mwb";

    private static readonly JsonSerializerSettings Json = new()
    {
        Formatting = Formatting.Indented,
        Converters = { new SpreadsheetValueJsonConverter() },
        NullValueHandling = NullValueHandling.Ignore,
    };

    public WorkbookFileStore(string folder)
    {
        Folder = folder ?? throw new ArgumentNullException(nameof(folder));
    }

    /// <summary>The spreadsheet folder under the user's data folder.</summary>
    public string Folder { get; }

    /// <summary>Writes the document next to the target and moves it over, so a failed write keeps the old file.</summary>
    public void Write(string path, WorkbookDocument document)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonConvert.SerializeObject(document, Json));
        File.Move(temp, path, overwrite: true);
    }

    public WorkbookDocument Read(string path)
    {
        var text = File.ReadAllText(path);
        try
        {
            return JsonConvert.DeserializeObject<WorkbookDocument>(text, Json)
                ?? throw new WorkbookFileFormatException("The file holds no workbook.");
        }
        catch (JsonException ex)
        {
            throw new WorkbookFileFormatException("The file is not a workbook.", ex);
        }
    }
}
