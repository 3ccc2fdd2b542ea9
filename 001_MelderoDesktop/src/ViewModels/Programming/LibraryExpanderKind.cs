using System.ComponentModel.DataAnnotations;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// Which expander band a list row opens, if any. Derived from the row's
/// current states: a name conflict, a protected record, both (conflict band
/// first, the valid path before the stop, then the lock details), or a note
/// to show. None closes the idle list's expander.
/// </summary>
public enum LibraryExpanderKind { None, Conflict, Locked, Note }
