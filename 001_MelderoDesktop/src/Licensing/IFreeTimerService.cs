using Meldero.Build;

namespace Meldero.Desktop.Licensing;

/// <summary>
/// Drives the free-tier expiry mechanism (LICENSING.md §2.2):
/// arms a countdown while the
/// calculator is in a free-allowed mode typed by a free-tier-verdict user,
/// and exits with code 3 when it reaches zero. NoConnectors launches no
/// connectors at all, so the timer belongs to the desktop host, not the
/// driver.
///
/// Every armed state persists its elapsed-seconds byte to a raw sidecar
/// file independent of the user data folder, so Data Management's full
/// erase and any reinstall leave the clock intact (LICENSING.md §2.3).
/// </summary>
public interface IFreeTimerService : IDisposable
{
    /// <summary>
    /// Notified from MainWindowViewModel.NavigateBack after the mode
    /// change lands on the stack. <paramref name="modeIsPaidTier"/>: true
    /// for mode ids beyond <c>Programming</c> (the LICENSING.md §2.2
    /// boundary); the verdict is the current reconciliation's.
    /// </summary>
    void OnActiveModeChanged(bool modeIsPaidTier, LicenseVerdict verdict);

    bool IsArmed { get; }
    /// <summary>
    /// Counted across sessions, since the sidecar file outlives a full data erase and a reinstall.
    /// </summary>
    int ElapsedSeconds { get; }

    /// <summary>
    /// Raised once per warning window once the armed clock reaches an
    /// hour's boundary, carrying the whole minutes remaining (fifty-nine
    /// until the final hour's first minute, zero in its final minute).
    /// The host shows a tray notification for the first instance of the
    /// main process only - helpers never notify (LICENSING.md §2.2
    /// notifications).
    /// </summary>
    event EventHandler<int>? WarningRaised;
}

/// <summary>The host's licence verdict indicator: free or paid. Expired must be
/// unreachable from user input in a command-line-launched host; the value is
/// referenced only for an exhaustive switch over the verdict returned by
/// <see cref="ILicenseVerdictReader"/>.</summary>
public enum LicenseTier
{
    /// <summary>
    /// Free: the countdown can arm once the active mode is free-allowed.
    /// </summary>
    Free,
    /// <summary>
    /// Paid: not a free-tier verdict, so the countdown does not apply.
    /// </summary>
    Paid,
    /// <summary>
    /// Kept only so a switch over the verdict stays exhaustive; user input must never reach it in a
    /// command-line-launched host.
    /// </summary>
    Expired,
}
