/*
 * Builds Avalonia controls in code for the percents view: a bordered label card whose two text
 * blocks bind to the Key and How properties of their data context, and stack panels with spacing
 * 1. Each builder ignores its service provider argument and returns the new control as object.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace Meldero.Desktop.Views.School
{
    public partial class SchoolPercentsView : UserControl
    {
        private partial class XamlBuilders
        {
            /// <summary>
            /// The bindings have no source of their own, so they resolve against the DataContext
            /// that the returned border inherits where it is placed.
            /// </summary>
            public static object BuildBarWithLabels(IServiceProvider serviceProvider)
            {
                var keyText = new TextBlock();
                keyText.Classes.Add("pct-bch-k");
                keyText.Bind(TextBlock.TextProperty, new Binding("Key"));

                var howText = new TextBlock();
                howText.Classes.Add("pct-bch-how");
                howText.Bind(TextBlock.TextProperty, new Binding("How"));

                var stack = new StackPanel { Spacing = 3d };
                stack.Children.Add(keyText);
                stack.Children.Add(howText);

                var border = new Border
                {
                    Margin = new Thickness(0d, 0d, 8d, 0d),
                    Child = stack
                };
                // The class names on the border and on both text blocks let styles elsewhere
                // target the card.
                border.Classes.Add("pct-bch");
                return border;
            }

            public static object BuildSpacedStackPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // Setting Spacing at Template priority rather than as a local value means any
                // locally set Spacing still overrides this 1.
                panel.SetValue(StackPanel.SpacingProperty, 1d, BindingPriority.Template);
                return panel;
            }

            /// <summary>
            /// Builds a panel configured exactly like BuildSpacedStackPanel's.
            /// </summary>
            public static object BuildSpacedStackPanelAlternate(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.SpacingProperty, 1d, BindingPriority.Template);
                return panel;
            }
        }
    }
}
