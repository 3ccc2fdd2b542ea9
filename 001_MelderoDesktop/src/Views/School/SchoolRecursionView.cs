/*
 * Builds, in code, two parts of a recursion view: a button for each example item and the panel
 * that lays out a list's items. The button shows the item's Title and Recurrence, and a click
 * hands that item to a command on the enclosing list's data context.
 */
using System;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Meldero.Desktop.Views.School;

public partial class SchoolRecursionView : UserControl
{
    private partial class RecursionViewClosure
    {
        public static object BuildExampleButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("rec-example");
            button.Margin = new Thickness(0, 0, 0, 8);
            // The item has no command of its own, so the binding climbs to the nearest
            // ItemsControl and reads ApplyExampleCommand from that control's DataContext.
            button.Bind(Button.CommandProperty, new Binding("DataContext.ApplyExampleCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty Binding path passes the current item itself, so the command learns which
            // example was clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // The star column gives Title the remaining width, and the Auto column keeps
            // Recurrence at its natural width on the right.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            button.Content = grid;

            var title = new TextBlock();
            grid.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.VerticalAlignment = VerticalAlignment.Center;
            // Fonts and brushes are bound to resource observables, so they update when the
            // resources change.
            title.Bind(TextBlock.FontFamilyProperty, title.GetResourceObservable("font.ui"));
            title.FontSize = 12.5;
            title.FontWeight = FontWeight.SemiBold;
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("brush.ink"));

            var recurrence = new TextBlock();
            grid.Children.Add(recurrence);
            Grid.SetColumn(recurrence, 1);
            recurrence.Bind(TextBlock.TextProperty, new Binding("Recurrence"));
            recurrence.Bind(TextBlock.FontFamilyProperty, recurrence.GetResourceObservable("font.display"));
            recurrence.FontSize = 13;
            recurrence.Bind(TextBlock.ForegroundProperty, recurrence.GetResourceObservable("brush.accent"));

            return button;
        }

        public static object BuildItemsPanel(IServiceProvider serviceProvider)
        {
            var panel = new UniformGrid();
            // The column count is read from ValueColumnCount, so items fill that many equal-width
            // columns.
            panel.Bind(UniformGrid.ColumnsProperty, new Binding("ValueColumnCount"));
            return panel;
        }
    }
}
