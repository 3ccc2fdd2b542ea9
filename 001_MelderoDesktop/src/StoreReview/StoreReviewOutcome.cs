/*
 * The three results of a review request made through IStoreReviewLauncher.
 */
namespace Meldero.Desktop.StoreReview;

public enum StoreReviewOutcome { Submitted, Dismissed, Unavailable }
