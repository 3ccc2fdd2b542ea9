namespace Meldero.Desktop.StoreReview;

/// <summary>
/// When to ask for a store review: each start is counted; from the <see cref="LaunchesBeforeRequest"/>th
/// start on, the launcher is asked, at most <see cref="MaxRequests"/> times and never again after a
/// submitted review. Each request counts whatever the answer (the throttle counts hit calls) and
/// its answer is recorded.
/// </summary>
public sealed class StoreReviewPrompt(IReviewStateStore store, IStoreReviewLauncher launcher)
{
    public const int LaunchesBeforeRequest = 5;
    public const int MaxRequests = 3;

    /// <summary>Counts this start and asks for a review when the rules say so; returns the answer, or null when not asked.</summary>
    public async Task<StoreReviewOutcome?> OnLaunchAsync(CancellationToken ct)
    {
        var state = store.Load();
        state.LaunchCount++;
        StoreReviewOutcome? outcome = null;
        if (state.LaunchCount >= LaunchesBeforeRequest && state.RequestCount < MaxRequests
            && state.LastOutcome != StoreReviewOutcome.Submitted)
        {
            outcome = await launcher.RequestReviewAsync(ct);
            state.RequestCount++;
            state.LastOutcome = outcome;
            state.LastRequestUtc = DateTimeOffset.UtcNow;
        }
        store.Save(state);
        return outcome;
    }
}
