namespace Meldero.Desktop.StoreReview;

/// <summary>The review counters: starts seen, review requests made (hit calls) and the last answer.</summary>
public sealed class ReviewState
{
    public int LaunchCount { get; set; }

    public int RequestCount { get; set; }

    public StoreReviewOutcome? LastOutcome { get; set; }

    public DateTimeOffset? LastRequestUtc { get; set; }
}
