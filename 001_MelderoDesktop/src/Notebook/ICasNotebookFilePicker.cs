namespace Meldero.Desktop.Notebook;

/// <summary>
/// Open-file modal for authored .cas notebooks (saving always goes through the catalogue's
/// <see cref="ICasNotebookSaveLocationPicker"/>). Implementations run on the UI thread and resolve
/// once the user picks a path with a known extension (.cas), or cancels.
/// </summary>
public interface ICasNotebookFilePicker
{
    /// <summary>Returns the chosen full path, or <see langword="null"/> if the user cancels.</summary>
    Task<string?> PickOpenAsync();
}
