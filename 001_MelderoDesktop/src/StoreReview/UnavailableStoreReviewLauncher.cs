namespace Meldero.Desktop.StoreReview;

/// <summary>
/// Stand-in for the store host's review request: there is no store here, so every request
/// answers <see cref="StoreReviewOutcome.Unavailable"/>.
/// </summary>
public sealed class UnavailableStoreReviewLauncher : IStoreReviewLauncher
{
    public Task<StoreReviewOutcome> RequestReviewAsync(CancellationToken ct) => Task.FromResult(StoreReviewOutcome.Unavailable);
}
