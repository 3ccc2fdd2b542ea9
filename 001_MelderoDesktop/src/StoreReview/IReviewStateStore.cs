using Newtonsoft.Json.Linq;

namespace Meldero.Desktop.StoreReview;

/// <summary>
/// Review-state persistence for the Windows channel, owned by this session (M2,
/// OPENING_1H_DECISION.md §Q1: an Imaginative per-feature settings read does not
/// exist yet - <c>logs/</c> does not exist under N6 Q10, and one example is no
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
