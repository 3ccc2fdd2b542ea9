/*
 * Actions on one block node: move up or down, delete, request editing, and asynchronous copy, cut
 * and paste-after.
 */
namespace Meldero.Desktop.ViewModels.Programming;

public interface IBlockActions
{
    void MoveBlockUp(BlockNodeViewModel block);
    void MoveBlockDown(BlockNodeViewModel block);
    void DeleteBlock(BlockNodeViewModel block);
    void RequestEditBlock(BlockNodeViewModel block);
    Task CopyBlock(BlockNodeViewModel block);
    Task CutBlock(BlockNodeViewModel block);
    Task PasteAfterBlock(BlockNodeViewModel block);
}
