namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>Which destination state the save sheet is resolving: the name is free,
/// the local library already holds the name, or that record is an Executable
/// one the library protects (csl/exec-containers.md §2.2 resolution logic).</summary>
public enum LibrarySaveMode { Base, Collision, Locked, Older }
