namespace Meldero.Desktop.Notebook;

/// <summary>Save modal for .cas notebooks; runs on the UI thread.</summary>
public interface ICasNotebookSaveLocationPicker
{
    /// <summary>Returns the chosen full path (ending in .cas), or <see langword="null"/> if the user cancels.</summary>
    Task<string?> PickSaveAsync(string suggestedName);
}
