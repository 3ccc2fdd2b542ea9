namespace Meldero.Desktop.ViewModels.Onboarding;

/// <summary>
/// Discovery-mode progress dot states (post-addendum A item 19, driver.js:3880-3897):
/// ahead - future, open, not-activatable; on - current, emphasized, flanked by the
/// connectors; done - completed, flat (not hollow), open: a past dot stays the card's
/// true way back for backward navigation.
/// </summary>
public enum OnboardingDotState
{
    Ahead,
    On,
    /// <summary>
    /// A done dot stays open so a past step remains reachable going back.
    /// </summary>
    Done,
}
