namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// The three editor-region views over the one program buffer
/// (narrow-by-default column): the recorder letter cards (the whole-panel
/// Recorder), the syntax-highlighted read-only listing (a copy of the current text),
/// and the block view over the same buffer. Blocks is demoted, not
/// removed (the block view keeps working unchanged) - the switch is local
/// presentation state, not persisted (the default is the proper
/// unfamiliar-user door).
/// </summary>
public enum ProgrammingEditorView { Recorder, Listing, Blocks }
