/*
 * Builds in code the item views for a file menu and a parameter popup. Each builder returns a
 * Button whose content is a grid of bound text. Both buttons pass the bound item itself as the
 * command parameter and get their command from an ancestor's DataContext. The item only has to
 * supply IsChecked and its display text.
 */
using System;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.ViewModels.Engineer;

namespace Meldero.Desktop.Views.Engineer;

public partial class EngineerCasView : UserControl
{
    private partial class MenuItemBuilders
    {
        public static object BuildMenuItem(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("eca-menu-it");
            // Adds the "on" style class while the item's IsChecked is true and removes it when
            // false, so styles can mark the current entry.
            button.BindClass("on", new Binding("IsChecked"), null);
            // The button's own DataContext is the item, so the command is looked up on the nearest
            // UserControl ancestor's DataContext instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenFileCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // An empty Binding yields the whole item, so OpenFileCommand learns which entry was
            // clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var grid = new Grid();
            button.Content = grid;
            // Auto, Star, Auto: the icon and the path keep their natural widths, and the caption
            // takes whatever is left, trimmed with an ellipsis when it overflows.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            };

            var icon = new Path();
            grid.Children.Add(icon);
            Grid.SetColumn(icon, 0);
            icon.Width = 12;
            icon.Height = 13;
            icon.Stretch = Stretch.Uniform;
            icon.Margin = new Thickness(0, 0, 9, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            // Traces a page outline with a folded corner; Uniform stretch scales it into the 12 by
            // 13 box without distortion.
            icon.Data = Geometry.Parse("M7,3 H14 L18,7 V21 H7 Z M14,3 V7 H18");

            var caption = new TextBlock();
            grid.Children.Add(caption);
            Grid.SetColumn(caption, 1);
            caption.Classes.Add("cap");
            caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
            caption.TextTrimming = TextTrimming.CharacterEllipsis;

            var path = new TextBlock();
            grid.Children.Add(path);
            Grid.SetColumn(path, 2);
            path.Classes.Add("sub");
            path.Bind(TextBlock.TextProperty, new Binding("Path"));
            path.Margin = new Thickness(14, 0, 0, 0);

            return button;
        }

        public static object BuildPopItem(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("eca-pop-it");
            button.BindClass("on", new Binding("IsChecked"), null);
            // The search differs from the menu item: it stops at the nearest ItemsControl, so the
            // command comes from the list's DataContext.
            button.Bind(Button.CommandProperty, new Binding("DataContext.LoadParameterCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            button.Bind(Button.CommandParameterProperty, new Binding());

            var grid = new Grid();
            button.Content = grid;
            // The name fills the remaining width, and the type name sits at its natural width on
            // the right.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            };

            var name = new TextBlock();
            grid.Children.Add(name);
            Grid.SetColumn(name, 0);
            name.Classes.Add("nm");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));

            var typeName = new TextBlock();
            grid.Children.Add(typeName);
            Grid.SetColumn(typeName, 1);
            typeName.Classes.Add("sub");
            typeName.Bind(TextBlock.TextProperty, new Binding("TypeName"));

            return button;
        }
    }
}
