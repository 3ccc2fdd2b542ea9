using Meldero.Build;
using Meldero.Desktop.Settings;

namespace Meldero.Desktop.ViewModels.Tape;

/// <summary>One profile in the profile manager's list.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed class TapeProfileRowViewModel
{
    public TapeProfileRowViewModel(TapeProfile profile)
    {
        Profile = profile ?? throw new ArgumentNullException(nameof(profile));
    }

    public TapeProfile Profile { get; }
    public string Id => Profile.Id;
    public string Name => Profile.Name;
    public string Summary => TapeCurrencyViewModel.SummaryFor(Profile);
    public string Badge => TapeCurrencyViewModel.BadgeFor(Profile);
    public bool IsDefault => Profile.IsDefault;

    /// <summary>True when no target has a typed rate: every rate comes from the rate provider.</summary>
    public bool IsAuto => Profile.Targets.All(t => t.RateSource != TapeRateSource.Manual);

    public string RateChipText => IsAuto ? "Auto rates" : "Manual rates";
}
