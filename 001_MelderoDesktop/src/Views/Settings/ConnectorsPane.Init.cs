/*
 * Builds the pane's content: PopulatePane hands the pane to a replacement builder when one is set,
 * else fills it itself; BuildRoot creates a StackPanel with spacing 10.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace Meldero.Desktop.Views.Settings;

public partial class ConnectorsPane : UserControl
{
    private static void PopulatePane(ConnectorsPane pane)
    {
        // When populateAction is set it builds the pane instead; the return stops
        // PopulateLayout running too.
        if (populateAction != null)
        {
            populateAction(pane);
            return;
        }
        // Otherwise PopulateLayout fills the pane using a root service provider created for this
        // call.
        PopulateLayout(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), pane);
    }

    private partial class ConnectorsPaneBuilder
    {
        public static object BuildRoot(IServiceProvider serviceProvider)
        {
            var root = new StackPanel();
            root.BeginInit();
            // Template priority lets a local value set later on the panel override this spacing.
            root.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
            root.EndInit();
            return root;
        }
    }
}
