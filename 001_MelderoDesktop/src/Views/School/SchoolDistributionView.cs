/*
 * Builds an Avalonia view in code from reflection bindings resolved against each control's data
 * context at runtime. BuildRootTemplate wraps BuildMainGrid in a data template; each grid it
 * builds is a row with an italic label and a right-aligned, two-way bound text box.
 * BuildGroupPanel shows a header and lists its Items, using BuildDistributionItem as the item
 * template. BuildDistributionItem makes a selectable button that shows two icons from CreateIcon.
 * PopulateView runs populateDelegate when it is set and otherwise calls BuildXamlTree with a new
 * root service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.School;

public partial class SchoolDistributionView : UserControl
{
    /// <summary>
    /// Static, so one delegate is shared by every instance; when it is set, PopulateView calls it
    /// in place of BuildXamlTree.
    /// </summary>
    private static Action<object> populateDelegate;

    private static void PopulateView(SchoolDistributionView view)
    {
        if (populateDelegate != null)
        {
            populateDelegate(view);
            // Returning here keeps BuildXamlTree from also running on the same view.
            return;
        }
        BuildXamlTree(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
    }

    private partial class ContentBuilder
    {
        public static object BuildRootTemplate(IServiceProvider serviceProvider)
        {
            // The lambda ignores both of its arguments, so each use of the template builds a new
            // grid from BuildMainGrid.
            return new FuncDataTemplate<object>((_, _) => (Control)BuildMainGrid(serviceProvider));
        }

        public static object BuildMainGrid(IServiceProvider serviceProvider)
        {
            // The star column takes the leftover width for the label, while the fixed 124-pixel
            // column gives every row's input the same width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(124, GridUnitType.Pixel)),
                },
                Margin = new Thickness(0, 0, 0, 10)
            };

            var label = new TextBlock();
            grid.Children.Add(label);
            Grid.SetColumn(label, 0);
            label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
            label.VerticalAlignment = VerticalAlignment.Center;
            // The font and brush come from resource observables, so they follow resource changes
            // instead of being read once.
            label.Bind(TextBlock.FontFamilyProperty, label.GetResourceObservable("font.ui"));
            label.FontSize = 13;
            label.FontStyle = FontStyle.Italic;
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("brush.ink.dim"));

            var input = new TextBox();
            grid.Children.Add(input);
            Grid.SetColumn(input, 1);
            input.Classes.Add("app-input");
            // The "error" class is on only while Highlight is true, so styles can mark that input.
            input.BindClass("error", new ReflectionBinding("Highlight"), null);
            // TwoWay sends typed text back to ValueText, and Unit appears only as a placeholder
            // while the box is empty.
            input.Bind(TextBox.TextProperty, new ReflectionBinding("ValueText") { Mode = BindingMode.TwoWay });
            input.Bind(TextBox.PlaceholderTextProperty, new ReflectionBinding("Unit"));
            input.Bind(TemplatedControl.FontFamilyProperty, input.GetResourceObservable("font.display"));
            input.TextAlignment = TextAlignment.Right;

            return grid;
        }

        public static object BuildGroupPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();

            var header = new TextBlock();
            panel.Children.Add(header);
            header.Classes.Add("dist-group");
            header.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

            var items = new ItemsControl();
            panel.Children.Add(items);
            items.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Items"));
            // Each entry in Items gets its own button from BuildDistributionItem, built with the
            // same service provider.
            items.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildDistributionItem(serviceProvider));

            return panel;
        }

        public static object BuildDistributionItem(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("dist-item");
            button.BindClass("on", new ReflectionBinding("IsSelected"), null);
            button.Margin = new Thickness(0, 0, 0, 3);
            // The command is found on the nearest UserControl's DataContext because the button's
            // own data context is the item.
            button.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.SelectDistributionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // A binding with no path passes the item itself, so the command receives the clicked
            // entry.
            button.Bind(Button.CommandParameterProperty, new ReflectionBinding());

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9
            };
            button.Content = content;

            // The "!" negates Continuous, so the curve shows for continuous items and the bars
            // show otherwise, never both at once.
            content.Children.Add(CreateIcon("Continuous", "M3 18 c4 0 5 -11 9 -11 s5 11 9 11 M3 18 h18"));
            content.Children.Add(CreateIcon("!Continuous", "M5 19 v-6 M10 19 V6 M15 19 v-9 M20 19 v-4 M3 19 h18"));

            var name = new TextBlock();
            content.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            name.VerticalAlignment = VerticalAlignment.Center;

            return button;
        }

        private static Path CreateIcon(string visibilityPath, string geometry)
        {
            var icon = new Path
            {
                Width = 17,
                Height = 17,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));
            // The stroke tracks the enclosing Button's Foreground, so the icon recolours with the
            // button's styled states.
            icon.Bind(Shape.StrokeProperty, new ReflectionBinding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            });
            icon.StrokeThickness = 1.7;
            icon.StrokeLineCap = PenLineCap.Round;
            icon.StrokeJoin = PenLineJoin.Round;
            // Geometry.Parse reads the path mini-language, and Stretch.Uniform scales the result
            // into the 17 by 17 box without distortion.
            icon.Data = Geometry.Parse(geometry);
            return icon;
        }
    }
}
