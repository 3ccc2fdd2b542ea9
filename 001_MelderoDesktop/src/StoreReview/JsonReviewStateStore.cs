using Newtonsoft.Json;

namespace Meldero.Desktop.StoreReview;

/// <summary><see cref="IReviewStateStore"/> over a counter file; a missing or damaged file reads as zero counts.</summary>
public sealed class JsonReviewStateStore(string path) : IReviewStateStore
{
    public ReviewState Load()
    {
        try
        {
            return File.Exists(path) ? JsonConvert.DeserializeObject<ReviewState>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    public void Save(ReviewState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonConvert.SerializeObject(state, Formatting.Indented));
    }
}
