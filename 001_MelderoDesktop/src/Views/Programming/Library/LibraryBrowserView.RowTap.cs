/*
 * Makes a tapped library row's entry the browser's selected entry, ignoring taps when the view or
 * the row is bound to some other data.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Meldero.Desktop.ViewModels.Programming;

namespace Meldero.Desktop.Views.Programming.Library;

public partial class LibraryBrowserView : UserControl
{
    private void OnRowTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not LibraryBrowseViewModel vm) return;
        if (sender is not Control { DataContext: LibraryBrowseEntryViewModel entry }) return;
        // Skips assigning when the tapped entry is already the selected one, so re-tapping the
        // selected row leaves SelectedEntry untouched.
        if (!ReferenceEquals(vm.SelectedEntry, entry))
            vm.SelectedEntry = entry;
    }
}
