/*
 * Creates a UniformGrid fixed at three columns and returns it, typed as object, to the caller.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;

namespace Meldero.Desktop.Views.Programming.Library;

public partial class LibraryBrowserView : UserControl
{
    private static partial class LibraryBrowserViewBuilder
    {
        public static object BuildGrid(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            grid.BeginInit();
            // Template priority means a local value set on the grid later overrides this column
            // count of three.
            grid.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
            grid.EndInit();
            return grid;
        }
    }
}
