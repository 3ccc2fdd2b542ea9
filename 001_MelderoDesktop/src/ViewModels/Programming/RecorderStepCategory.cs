namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// Step-letter categories (the recorder's blue/green left-edge bar and category
/// colors, gui_specification section 1.4): control-flow headers, calculation,
/// store, display, I/O. Catena has no distinct KEY push at this level - INPUT is
/// itself the key-pressing step.
/// </summary>
public enum RecorderStepCategory { Prompt, Calc, Store, Display, Control }
