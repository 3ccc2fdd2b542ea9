namespace Meldero.Desktop.Controls.Spreadsheet;

/// <summary>What the sheet grid drives: the selection and the editing of the active cell.</summary>
public interface ISheetEditTarget
{
    int ActiveColumn { get; }
    int ActiveRow { get; }
    bool IsEditing { get; }

    /// <summary>Makes a cell active; with <paramref name="extend"/> the selection stretches from its anchor.</summary>
    void SelectCell(int column, int row, bool extend);

    void MoveActive(int columns, int rows, bool extend);

    /// <summary>Starts editing the active cell, with <paramref name="seed"/> replacing its text (null keeps it).</summary>
    void BeginEdit(string? seed);

    /// <summary>Writes the edit into the cell and moves the active cell by the given step.</summary>
    void CommitEdit(int columns, int rows);

    void CancelEdit();

    /// <summary>Clears the selected cells.</summary>
    void ClearSelection();

    /// <summary>Remembers the selection for <see cref="Paste"/> (Ctrl+C).</summary>
    void Copy();

    /// <summary>Pastes the remembered cells at the active cell (Ctrl+V).</summary>
    void Paste();
}
