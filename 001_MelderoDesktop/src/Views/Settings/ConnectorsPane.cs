/*
 * Builds a StackPanel with 10-unit spacing between its children and returns it as a plain object.
 */
namespace Meldero.Desktop.Views.Settings;

using System;

using Avalonia.Controls;
using Avalonia.Data;

public partial class ConnectorsPane : UserControl
{
    private partial class ConnectorsPaneBuilder
    {
        public static object BuildStackPanel (IServiceProvider serviceProvider)
        {
            var panel = new StackPanel ();
            // Template priority lets a local value set on the panel later override this spacing.
            panel.SetValue (StackPanel.SpacingProperty, 10d, BindingPriority.Template);
            return panel;
        }
    }
}
