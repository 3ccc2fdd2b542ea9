/*
 * Lets the user filter the library through a text box: Ctrl+F focuses the box, each text change is
 * copied into the view model's FilterText, and the clear button empties the box and refocuses it.
 * A nested builder creates a StackPanel with spacing 4.
 */
using Meldero.Desktop.ViewModels.Programming;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;

namespace Meldero.Desktop.Views.Programming.Library;

public partial class LibraryBrowserView : UserControl
{
    /// <summary>
    /// The cast fails at use if DataContext is not a LibraryBrowseViewModel.
    /// </summary>
    private LibraryBrowseViewModel ViewModel
        => (LibraryBrowseViewModel)DataContext!;

    // -- Hotkey handling -------------------------------------------------
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // HasFlag also matches Ctrl combined with other modifiers, such as Ctrl+Shift+F.
        if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            FilterBox.Focus();
            return;
        }
        base.OnKeyDown(e);
    }

    // -- Event handlers wired nel XAML ----------------------------------
    private void OnFilterChanged(object? sender, TextChangedEventArgs e)
    {
        // A null Text is stored as an empty filter.
        ViewModel.FilterText = FilterBox.Text ?? string.Empty;
    }

    private void OnClearFilterClick(object? sender, RoutedEventArgs e)
    {
        // Clearing the box does not write FilterText itself; the view model is updated only if
        // this change raises the text-changed handler.
        FilterBox.Text = string.Empty;
        FilterBox.Focus();
    }

    // -- Template content ------------------------------------------------
    private static partial class LibraryBrowserViewBuilder
    {
        public static object BuildStackPanel3(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.BeginInit();
            // Template priority lets local values or styles override the spacing.
            panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
            panel.EndInit();
            return panel;
        }
    }
}
