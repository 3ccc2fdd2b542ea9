namespace Meldero.Desktop.StoreReview;

/// <summary>
/// The immersive review request surface for the Microsoft Store channel
/// (SessionReviewPromptStore.win.ts): availability is
/// whether the call can be made at all (a store build on a machine without
/// the Store), granted/denied are the platform's own answer. Never throws
/// out of <see cref="RequestReviewAsync"/> - a host-API call failure is
/// "unavailable" (driver throttle counts hit calls, not a 'submitted' if the
/// host gave us no review result).
/// </summary>
public interface IStoreReviewLauncher
{
    /// <summary>
    /// Callers can await without try/catch: a failed host call comes back as Unavailable rather
    /// than an exception.
    /// </summary>
    Task<StoreReviewOutcome> RequestReviewAsync(CancellationToken ct);
}
