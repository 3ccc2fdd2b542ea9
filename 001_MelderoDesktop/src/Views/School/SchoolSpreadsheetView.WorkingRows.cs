/*
 * Builds one display row for a conditional-format rule: a two-column grid with the rule's Op text
 * on the left and its Value text on the right, both bound by name to the row's data context and
 * styled from shared resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace Meldero.Desktop.Views.School;

public partial class SchoolSpreadsheetView : UserControl
{
    private partial class ConditionalFormatRuleTemplate
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            // The "*,Auto" split gives the operator the leftover width and sizes the value column
            // to its content, keeping values at the right edge.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            var opText = new TextBlock { FontSize = 11.5 };
            opText.Bind(TextBlock.TextProperty, new ReflectionBinding("Op"));
            // Resource observables keep font and brush in step when the resource later changes.
            opText.Bind(TextBlock.FontFamilyProperty, opText.GetResourceObservable("font.mono"));
            opText.Bind(TextBlock.ForegroundProperty, opText.GetResourceObservable("brush.ink.dim"));
            grid.Children.Add(opText);

            var valueText = new TextBlock { FontSize = 11.5 };
            Grid.SetColumn(valueText, 1);
            // ReflectionBinding resolves "Value" by name at runtime on the row's DataContext, so a
            // misspelled property is not caught when compiling.
            valueText.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
            valueText.Bind(TextBlock.FontFamilyProperty, valueText.GetResourceObservable("font.mono"));
            valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("brush.ink"));
            grid.Children.Add(valueText);

            return grid;
        }
    }
}
