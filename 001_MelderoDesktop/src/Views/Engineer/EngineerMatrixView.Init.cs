/*
 * Builds in code the controls for a row of operation buttons. Each button takes its label, enabled
 * state and tooltip from its own item, and runs a command found on the data context of the
 * enclosing ItemsControl. A horizontal wrap panel lays the buttons out.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.Engineer;

public partial class EngineerMatrixView : UserControl
{
    /// <summary>There is no AXAML: the tree is built in code (EngineerMatrixView.Tree.cs).</summary>
    private void InitializeComponent() => InitializeComponent(Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), this);

    private partial class EngineerMatrixViewBuilders
    {
        public static object BuildTopButton(IServiceProvider serviceProvider)
        {
            // Right and bottom margins of 8 keep buttons apart when the wrap panel moves them onto
            // new lines.
            var button = new Button { Margin = new Thickness(0, 0, 8, 8) };
            button.Classes.Add("ematop");
            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            button.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            button.Bind(ToolTip.TipProperty, new Binding("UnavailableNote"));
            // The item's data context has no command, so the binding goes up to the nearest
            // ItemsControl and reads the command from its data context.
            button.Bind(Button.CommandProperty, new Binding("DataContext.RunOperationCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A binding with no path passes the whole item as the parameter, so the shared command
            // can tell which operation was clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        public static object BuildWrapPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel { Orientation = Orientation.Horizontal };
        }

        /// <summary>
        /// Passes straight through to the plain button builder.
        /// </summary>
        public static object BuildTopButtonScoped(IServiceProvider serviceProvider)
        {
            return BuildTopButton(serviceProvider);
        }

        public static object BuildWrapPanelScoped(IServiceProvider serviceProvider)
        {
            return BuildWrapPanel(serviceProvider);
        }
    }
}
