/*
 * Builds one compact row that shows the data context's "Op" text on the left and its "Value" text
 * on the right, both in the "font.mono" resource font and with brushes from theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using System;

namespace Meldero.Desktop.Views.School;

public partial class SchoolDistributionView : UserControl
{
    private partial class ContentBuilder
    {
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            // The star column takes all leftover width and the auto column only what its text
            // needs, so the value sits flush at the right edge.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                },
                Margin = new Thickness(0.0, 3.0, 0.0, 3.0)
            };

            var opText = new TextBlock
            {
                FontSize = 11.5
            };
            grid.Children.Add(opText);
            opText.Bind(TextBlock.TextProperty, new Binding("Op"));
            // The resource observable follows the resource, so font and brush update when it
            // changes.
            opText.Bind(TextBlock.FontFamilyProperty, opText.GetResourceObservable("font.mono"));
            opText.Bind(TextBlock.ForegroundProperty, opText.GetResourceObservable("brush.ink.dim"));

            var valueText = new TextBlock
            {
                FontSize = 11.5
            };
            grid.Children.Add(valueText);
            // Moves the value into the auto-width column.
            Grid.SetColumn(valueText, 1);
            valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
            valueText.Bind(TextBlock.FontFamilyProperty, valueText.GetResourceObservable("font.mono"));
            valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("brush.ink"));

            return grid;
        }
    }
}
