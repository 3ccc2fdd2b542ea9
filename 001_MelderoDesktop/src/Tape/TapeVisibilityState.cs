using System.Windows.Input;

namespace Meldero.Desktop.Tape;

/// <summary>The tape chrome a mode shares: how the docked tape opens the expanded tape.</summary>
public sealed class TapeVisibilityState
{
    /// <summary>Opens the expanded tape; null where the expanded tape is not available.</summary>
    public ICommand? ExpandCommand { get; init; }

    /// <summary>Whether the mode shows its tape (or working) pane beside the calculator.</summary>
    public bool IsTapeVisible { get; init; } = true;
}
