/*
 * Avalonia control that loads its XAML layout and turns a tap on a library row into the browse
 * view model's SelectCommand, passing that row's Id.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Meldero.Desktop.ViewModels.Programming;

namespace Meldero.Desktop.Views.Programming.Library;

public class LibraryBrowserView : UserControl
{
    public LibraryBrowserView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private void OnRowTapped(object? sender, TappedEventArgs e)
    {
        // Taps are ignored unless the sender is bound to a row view model and this view is bound
        // to the browse view model.
        if (sender is Control c && c.DataContext is LibraryRowViewModel row)
        {
            if (DataContext is LibraryBrowseViewModel vm)
                vm.SelectCommand.Execute(row.Id);
        }
    }
}
