namespace Meldero.Desktop.ViewModels.Tape;

/// <summary>
/// Declared here only so that the Engineer calculator's paper-tape hook compiles before the
/// expanded tape joins (its own issue); the expanded tape's ExpandedTapeViewModel replaces this
/// file, and until then the Engineer mode hands on no paper tape.
/// </summary>
public sealed class ExpandedTapeViewModel
{
}
