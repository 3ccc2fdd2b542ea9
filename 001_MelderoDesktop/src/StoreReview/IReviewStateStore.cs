using Newtonsoft.Json.Linq;

namespace Meldero.Desktop.StoreReview;

/// <summary>
/// Review-state persistence for the Windows channel, owned here (an
/// Imaginative per-feature settings read does not exist yet - <c>logs/</c>
/// does not exist, and one example is no
/// precedent). No migration registry - this is a counter file, not a settings
/// section.
/// </summary>
public interface IReviewStateStore
{
    /// <summary>
    /// Reads the counter file as is; no migration step runs on it.
    /// </summary>
    ReviewState Load();
    void Save(ReviewState state);
}
