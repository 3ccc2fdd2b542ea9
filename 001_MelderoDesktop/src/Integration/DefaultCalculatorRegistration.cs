using Meldero.Build;

namespace Meldero.Desktop.Integration;

/// <summary>
/// Which flavour a platform registration step wrote, reduced to what the Preferences
/// control must distinguish: Meldero itself (normal or fast mode) is "the default",
/// anything else is owned by a different program and a "set" click amounts to taking it -
/// hence the different button wording.
/// </summary>
public enum DefaultCalculatorState
{
    /// <summary>The platform offers no registration path (Flatpak, macOS store build).</summary>
    Unsupported,
    /// <summary>
    /// The platform supports registration, but no association is in place.
    /// </summary>
    NotRegistered,
    /// <summary>
    /// Meldero holds the association with the normal argv, --calculator-only.
    /// </summary>
    RegisteredNormal,
    /// <summary>
    /// Meldero holds the association with the fast argv, --calculator-only --fast.
    /// </summary>
    RegisteredFast,
    /// <summary>
    /// Another program owns the association, so a set click takes it over.
    /// </summary>
    RegisteredOther,
}

/// <summary>
/// Platform registration of Meldero as the system's default calculator.
/// Held behind an interface so the Settings control's state machine is testable
/// cross-platform against a fake - the real backings can only be exercised on the
/// one OS they target.
///
/// Contract: <see cref="Register"/> always writes the fresh flat argv for the asked
/// mode and REPLACES whatever is there (the honest failure, e.g. "choose Meldero in
/// Settings", is the backing's business, not the caller's check-then-write); it throws on
/// denial or platform failure and its caller surfaces that. <see cref="Unregister"/>
/// clears our association and drops nothing else. A failure is never cached - every Read
/// asks the platform again.
/// </summary>
public interface IDefaultCalculatorRegistration
{
    /// <summary>False on Flatpak and a Mac build bound for an app store - no platform
    /// registration path at all; <see cref="UnsupportedReason"/> names why in a sentence
    /// the control's tooltip can carry.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// Null is allowed; when IsSupported is false this holds the tooltip sentence.
    /// </summary>
    string? UnsupportedReason { get; }

    /// <summary>
    /// Asks the platform on every call; no failure is cached, so two reads may differ.
    /// </summary>
    DefaultCalculatorStatus Read();

    /// <param name="fastMode">
    /// True for fast mode's calculator-only argv (<c>--calculator-only --fast</c>);
    /// false for the normal flat argv (<c>--calculator-only</c>).
    /// </param>
    /// <exception cref="InvalidOperationException">Platform registration refused or failed;
    /// the message is the sentence the caller puts on the control's status line.</exception>
    void Register(bool fastMode);

    /// <exception cref="InvalidOperationException">As <see cref="Register"/>.</exception>
    void Unregister();
}
