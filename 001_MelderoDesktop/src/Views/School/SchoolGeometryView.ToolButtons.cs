/*
 * Builds in code a tool button whose parts bind by reflection to its data context item's IsActive,
 * Tip, IconKey, Label and KeyHint. Clicking runs SelectToolVmCommand from the enclosing
 * UserControl's data context and passes the item itself as the parameter. The content is a
 * three-column grid holding a glyph, a label and a key-hint badge.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Meldero.Desktop.Controls.Geometry;
using Meldero.Desktop.ViewModels.School.Geometry;

namespace Meldero.Desktop.Views.School;

public sealed partial class SchoolGeometryView : UserControl
{
    private partial class SchoolGeometryViewBuilders
    {
        public static object BuildView(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("gpal-tool");
            // The "on" class is applied while IsActive is true, so styles can mark the active
            // tool.
            button.BindClass("on", new ReflectionBinding("IsActive"), null);
            button.Bind(ToolTip.TipProperty, new ReflectionBinding("Tip"));
            // The command resolves from the nearest UserControl ancestor's data context, because
            // the button's own data context is the tool item.
            button.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.SelectToolVmCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
            // A binding with no path yields the data context itself, so the command receives the
            // tool item.
            button.Bind(Button.CommandParameterProperty, new ReflectionBinding());

            // The star column gives the label the leftover width, which pushes the key badge to
            // the right edge.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            button.Content = grid;

            var glyph = new GeoGlyph
            {
                Width = 16d,
                Height = 16d,
                VerticalAlignment = VerticalAlignment.Center,
                StrokeThickness = 1.4
            };
            grid.Children.Add(glyph);
            Grid.SetColumn(glyph, 0);
            // The stroke follows the button's Foreground, so the glyph's colour changes along with
            // the button's style states.
            glyph.Bind(GeoGlyph.StrokeProperty, new ReflectionBinding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) } });
            glyph.Bind(GeoGlyph.IconKeyProperty, new ReflectionBinding("IconKey"));

            var label = new TextBlock
            {
                FontSize = 12d,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8d, 0d, 0d, 0d)
            };
            grid.Children.Add(label);
            Grid.SetColumn(label, 1);
            label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

            var keyBorder = new Border
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(keyBorder);
            Grid.SetColumn(keyBorder, 2);
            keyBorder.Classes.Add("gpal-key");
            // The badge stays hidden when KeyHint is null or empty, so no empty box is shown.
            keyBorder.Bind(Visual.IsVisibleProperty, new ReflectionBinding("KeyHint")
            {
                Converter = GeometryConverters.IsNotNullOrEmpty
            });

            var keyText = new TextBlock();
            keyBorder.Child = keyText;
            keyText.Bind(TextBlock.TextProperty, new ReflectionBinding("KeyHint"));

            return button;
        }
    }
}
