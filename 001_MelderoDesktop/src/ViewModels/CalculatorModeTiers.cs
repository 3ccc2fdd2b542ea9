namespace Meldero.Desktop.ViewModels;

/// <summary>
/// Classifies operating modes into tiers for feature-gating decisions.
///
/// Two tiers exist:
/// - Tiers 1-2 (Simple, School): free and simple.
/// - Tiers 3-4 (all other modes): advanced feature set.
/// </summary>
public static class CalculatorModeTiers
{
    /// <summary>True for modes that belong to the paid tier (Tiers 3-4).</summary>
    public static bool IsPaidTier(CalculatorMode mode) => mode switch
    {
        CalculatorMode.Simple => false,
        CalculatorMode.School => false,
        _ => true,
    };
}
