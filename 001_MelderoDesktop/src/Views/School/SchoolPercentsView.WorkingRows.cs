/*
 * Builds in code the controls for the percents view: a horizontal row with a colour swatch, name,
 * value and optional squares text, item templates for two kinds of list entries, and a stack panel
 * with fixed spacing. Every control takes its content from data-context properties by name (Name,
 * Value, Squares, Label, HueIndex), so one builder serves any item that exposes them. The two
 * template methods wrap the item builders so that a fresh control tree is made for each item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.ViewModels.School.Percents;

namespace Meldero.Desktop.Views.School;

public partial class SchoolPercentsView : UserControl
{
    private partial class XamlBuilders
    {
        public static object BuildPercentsPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7
            };

            var swatch = new Border { VerticalAlignment = VerticalAlignment.Center };
            swatch.Classes.Add("pct-sw");
            // BindClass adds the class while the bound value is true and removes it otherwise;
            // each of the four classes has its own converter over HueIndex, and the styles for
            // "pct-sw" pick the tint from whichever class is on.
            swatch.BindClass("bg-pv0", new Binding("HueIndex") { Converter = PercentConverters.Hue0 }, null);
            swatch.BindClass("bg-pv1", new Binding("HueIndex") { Converter = PercentConverters.Hue1 }, null);
            swatch.BindClass("bg-pv2", new Binding("HueIndex") { Converter = PercentConverters.Hue2 }, null);
            swatch.BindClass("bg-pv3", new Binding("HueIndex") { Converter = PercentConverters.Hue3 }, null);
            panel.Children.Add(swatch);

            var name = new TextBlock();
            name.Classes.Add("pct-pl");
            name.VerticalAlignment = VerticalAlignment.Center;
            // The "{0}" format makes the binding turn a non-string Name into text, not just pass a
            // string through.
            name.Bind(TextBlock.TextProperty, new Binding("Name") { StringFormat = "{0}" });
            panel.Children.Add(name);

            var value = new TextBlock();
            value.Classes.Add("pct-pl");
            value.VerticalAlignment = VerticalAlignment.Center;
            // A resource observable, not a one-off lookup, so the foreground follows the brush if
            // the resource changes, for example on a theme switch.
            value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("brush.ink.dim"));
            // The value is shown after a separator dot, so a Value of 42 reads "· 42".
            value.Bind(TextBlock.TextProperty, new Binding("Value") { StringFormat = "· {0}" });
            panel.Children.Add(value);

            var squares = new TextBlock();
            squares.Classes.Add("pct-pl");
            squares.VerticalAlignment = VerticalAlignment.Center;
            squares.Bind(TextBlock.ForegroundProperty, squares.GetResourceObservable("brush.ink.dim"));
            squares.Bind(TextBlock.TextProperty, new Binding("Squares"));
            // When Squares is null or empty the block is hidden, so the row shows only the swatch,
            // name and value.
            squares.Bind(Visual.IsVisibleProperty, new Binding("Squares") { Converter = StringConverters.IsNotNullOrEmpty });
            panel.Children.Add(squares);

            return panel;
        }

        public static object BuildSvarItemTemplate(IServiceProvider serviceProvider)
        {
            // The factory runs once per item and builds a new Border each time; it ignores the
            // data and name-scope arguments, because the bindings resolve against the data context
            // the item inherits.
            return new FuncDataTemplate<object>((_, _) => (Control)BuildSvarItem(serviceProvider));
        }

        public static object BuildSvarItem(IServiceProvider serviceProvider)
        {
            var item = new Border();
            item.Classes.Add("pct-svar-item");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            item.Child = grid;

            var name = new TextBlock();
            Grid.SetColumn(name, 0);
            name.Classes.Add("pct-svar-nm");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(name);

            var value = new TextBlock();
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.Classes.Add("pct-svar-vv");
            // The same HueIndex converters as the swatch, but with "pv" classes, so the value text
            // takes the item's hue instead of a background.
            value.BindClass("pv0", new Binding("HueIndex") { Converter = PercentConverters.Hue0 }, null);
            value.BindClass("pv1", new Binding("HueIndex") { Converter = PercentConverters.Hue1 }, null);
            value.BindClass("pv2", new Binding("HueIndex") { Converter = PercentConverters.Hue2 }, null);
            value.BindClass("pv3", new Binding("HueIndex") { Converter = PercentConverters.Hue3 }, null);
            grid.Children.Add(value);

            return item;
        }

        public static object BuildTopLevelTemplate(IServiceProvider serviceProvider)
        {
            return new FuncDataTemplate<object>((_, _) => (Control)BuildTopLevelItem(serviceProvider));
        }

        public static object BuildTopLevelItem(IServiceProvider serviceProvider)
        {
            var item = new Border();
            item.Classes.Add("pct-svar-tl");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            item.Child = grid;

            var label = new TextBlock();
            Grid.SetColumn(label, 0);
            label.Classes.Add("pct-svar-op");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            grid.Children.Add(label);

            var value = new TextBlock();
            Grid.SetColumn(value, 1);
            value.Classes.Add("pct-svar-vl");
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            grid.Children.Add(value);

            return item;
        }

        public static object BuildSpacedStack(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority sets the 8-pixel spacing below a local value, so a Spacing set
            // directly on the panel still wins, while plain style setters do not override it.
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        }
    }
}
