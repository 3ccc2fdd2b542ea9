/*
 * Builds one editable row of a function table, entirely in code: a bordered four-column grid
 * holding text boxes for a function's name and path, a read-only label for what it returns, and a
 * remove button drawn as a cross. The bindings set no source, so every value comes from the data
 * context the row inherits. Any item that exposes Name, Path and Returns can therefore fill a row.
 * The border carries its own name scope, so the remove button can be found by name within each
 * row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.Settings
{
    public partial class ConnectorsPane : UserControl
    {
        private partial class ConnectorsPaneBuilder
        {
            /// <summary>
            /// Returns the root border as object; the service provider argument is not read here.
            /// </summary>
            public static object BuildFunctionRow(System.IServiceProvider serviceProvider)
            {
                Border border = new Border();
                // A fresh scope per row keeps the remove button's name unique to its row. This
                // lets several rows share the same name without clashing.
                NameScope nameScope = new NameScope();
                NameScope.SetNameScope(border, nameScope);
                border.Classes.Add("cmap-r");

                Grid grid = new Grid();
                border.Child = grid;
                ColumnDefinitions columnDefinitions = new ColumnDefinitions();
                columnDefinitions.Capacity = 4;
                // Star columns split the width left after the fixed 32-pixel column in the ratio 1
                // : 1.6 : 0.8. With a 372-pixel row, the remaining 340 pixels over 3.4 stars gives
                // 100, 160 and 80.
                columnDefinitions.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
                columnDefinitions.Add(new ColumnDefinition(new GridLength(1.6, GridUnitType.Star)));
                columnDefinitions.Add(new ColumnDefinition(new GridLength(0.8, GridUnitType.Star)));
                columnDefinitions.Add(new ColumnDefinition(new GridLength(32.0, GridUnitType.Pixel)));
                grid.ColumnDefinitions = columnDefinitions;

                TextBox nameBox = new TextBox();
                grid.Children.Add(nameBox);
                Grid.SetColumn(nameBox, 0);
                nameBox.Classes.Add("cinp");
                nameBox.Margin = new Thickness(6.0, 6.0, 6.0, 6.0);
                nameBox.BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0);
                nameBox.Background = Brushes.Transparent;
                // The two-way binding writes edits back to the item's Name; the placeholder text
                // shows only while the box is empty.
                nameBox.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
                nameBox.PlaceholderText = "isAdult";

                TextBox pathBox = new TextBox();
                grid.Children.Add(pathBox);
                Grid.SetColumn(pathBox, 1);
                pathBox.Classes.Add("cinp");
                pathBox.Margin = new Thickness(6.0, 6.0, 6.0, 6.0);
                pathBox.BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0);
                pathBox.Background = Brushes.Transparent;
                pathBox.Bind(TextBox.TextProperty, new Binding("Path") { Mode = BindingMode.TwoWay });
                pathBox.PlaceholderText = "/is-adult?age={0}";

                TextBlock returnsText = new TextBlock();
                grid.Children.Add(returnsText);
                Grid.SetColumn(returnsText, 2);
                // Returns uses the default binding mode, so this label only displays the value and
                // never edits it.
                returnsText.Bind(TextBlock.TextProperty, new Binding("Returns"));
                // Resource observables re-apply the font and brush whenever the resources they
                // resolve to change.
                returnsText.Bind(TextBlock.FontFamilyProperty, returnsText.GetResourceObservable("font.mono"));
                returnsText.FontSize = 12.0;
                returnsText.Bind(TextBlock.ForegroundProperty, returnsText.GetResourceObservable("brush.accent"));
                returnsText.VerticalAlignment = VerticalAlignment.Center;
                returnsText.Margin = new Thickness(12.0, 0.0, 12.0, 0.0);

                Button removeButton = new Button();
                grid.Children.Add(removeButton);
                Grid.SetColumn(removeButton, 3);
                removeButton.Classes.Add("xtool");
                removeButton.Name = "PART_EditorRemoveFunction";
                // Setting Name alone is not enough for lookups; registering the button in the
                // row's scope is what makes name searches from the border succeed.
                nameScope.Register("PART_EditorRemoveFunction", removeButton);
                removeButton.BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0);
                removeButton.Background = Brushes.Transparent;
                removeButton.VerticalAlignment = VerticalAlignment.Center;
                removeButton.HorizontalAlignment = HorizontalAlignment.Center;

                Path path = new Path();
                removeButton.Content = path;
                path.Width = 12.0;
                path.Height = 12.0;
                path.Stretch = Stretch.Uniform;
                // Two separate figures, each a diagonal line, cross to form an X that Uniform
                // stretch scales into the 12-pixel box.
                path.Data = Geometry.Parse("M2,2 L12,12 M12,2 L2,12");

                return border;
            }
        }
    }
}
