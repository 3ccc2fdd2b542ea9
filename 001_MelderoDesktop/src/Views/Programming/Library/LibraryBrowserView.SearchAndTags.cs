/*
 * Connects the library browser to its search view model and builds small controls for tags and
 * results. When the data context becomes a LibraryBrowseViewModel, package requests raised by its
 * Search are sent back to that view model by name. The builders make a horizontal wrap panel, a
 * spaced tag chip and an 8-unit stack panel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.ViewModels.Programming;

namespace Meldero.Desktop.Views.Programming.Library;

public partial class LibraryBrowserView : UserControl
{
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is LibraryBrowseViewModel vm)
        {
            SubscribeSearchCommands(vm.Search);
        }
    }

    private void SubscribeSearchCommands(PackageSearchViewModel search)
    {
        search.GoToPackageRequested += name =>
        {
            // The data context is read again when the event fires, so the name goes to whichever
            // view model is current then.
            if (DataContext is LibraryBrowseViewModel vm) vm.GoToPackageByName(name);
        };
    }

    private static partial class LibraryBrowserViewBuilder
    {
        public static object BuildWrapPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Template priority lets a locally set orientation still override this default.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object BuildLibraryTag(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                Margin = new Thickness(0, 0, 6, 0)
            };
            border.Classes.Add("lib-tag");

            var text = new TextBlock();
            border.Child = text;
            // A binding with no path shows the data context itself, so each tag item is displayed
            // as its text.
            text.Bind(TextBlock.TextProperty, new Binding());

            return border;
        }

        public static object BuildStackPanel2(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        }
    }
}
