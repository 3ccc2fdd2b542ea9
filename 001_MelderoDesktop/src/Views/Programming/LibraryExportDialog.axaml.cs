/*
 * Code-behind for the export dialog: it binds the dialog to its viewmodel, turns keyboard input
 * into viewmodel actions, and closes the hosting window when the viewmodel asks.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Meldero.Desktop.ViewModels.Programming;

namespace Meldero.Desktop.Views.Programming;

public partial class LibraryExportDialog : UserControl
{
    public LibraryExportDialog() => InitializeComponent();

    public LibraryExportDialog(LibraryExportDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnWindowText(object? sender, TextInputEventArgs e)
    {
        if (DataContext is not LibraryExportDialogViewModel vm)
        {
            return;
        }

        // Only the first digit 1–9 in the typed text counts: '3' gives index 2, the third row. A
        // digit past the last row passes null, which toggles nothing, yet the input is still
        // marked handled.
        for (var i = 0; i < e.Text!.Length; i++)
        {
            var c = e.Text[i];
            if (c >= '1' && c <= '9')
            {
                var index = c - '1';
                vm.ToggleRowCommand.Execute(index < vm.Rows.Count ? vm.Rows[index].Id : null);
                e.Handled = true;
                break;
            }
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not LibraryExportDialogViewModel vm)
        {
            return;
        }

        vm.Cancel();
        e.Handled = true;
    }

    private void OnCancel(object? sender, RoutedEventArgs e) =>
        (DataContext as LibraryExportDialogViewModel)?.Cancel();

    /// <summary>
    /// The dialog's top level must be a Window for the result to be returned; otherwise nothing
    /// closes.
    /// </summary>
    private void OnRequestClose(bool result) =>
        (TopLevel.GetTopLevel(this) as Window)?.Close(result);
}
