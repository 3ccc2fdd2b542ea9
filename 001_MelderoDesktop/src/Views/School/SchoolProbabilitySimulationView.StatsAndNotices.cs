/*
 * Builds, in code, the control trees for three kinds of item in the probability simulation view: a
 * centred stat tile, a name-and-value header row, and a notice card that switches between warning
 * and info styling. Each builder creates fresh controls on every call and ties them to the item's
 * data context through ReflectionBinding by property name, so the names resolve at run time
 * against whatever object the item carries. Fonts and brushes come from DynamicResourceExtension
 * keys, so they follow resource changes without rebuilding. The tile look and the two notice
 * states are left to style classes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.School;

public partial class SchoolProbabilitySimulationView : UserControl
{
    private partial class ViewBuilders
    {
        /// <summary>
        /// Stacks the Label text over the Gap text and wraps them in a Border with the "pmile"
        /// class, so the tile's frame and colours come from that class.
        /// </summary>
        public static object BuildStatRow(IServiceProvider serviceProvider)
        {
            var label = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            label.Classes.Add("n");
            // ReflectionBinding looks up "Label" on the data context at run time, so renaming that
            // property on the item type is not caught by the compiler.
            label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

            var gap = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 1, 0, 0)
            };
            gap.Classes.Add("g");
            // The "neg" class is on only while IsNegative is true, letting a style restyle the gap
            // text for negative values.
            gap.BindClass("neg", new ReflectionBinding("IsNegative"), null);
            gap.Bind(TextBlock.TextProperty, new ReflectionBinding("Gap"));

            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            panel.Children.Add(label);
            panel.Children.Add(gap);

            var border = new Border
            {
                Child = panel
            };
            border.Classes.Add("pmile");
            return border;
        }

        /// <summary>
        /// Lays out Name and Sub side by side on the left and Value on the right.
        /// </summary>
        public static object BuildGridHeader(IServiceProvider serviceProvider)
        {
            var name = new TextBlock
            {
                FontSize = 14
            };
            name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            // A dynamic resource binding re-applies the font if the "font.display" resource is
            // replaced, for example on a theme switch.
            name.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("font.display"));
            name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("brush.ink"));

            var sub = new TextBlock
            {
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            sub.Bind(TextBlock.TextProperty, new ReflectionBinding("Sub"));
            sub.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("font.mono"));
            sub.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("brush.ink.dim"));

            var titlePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            titlePanel.Children.Add(name);
            titlePanel.Children.Add(sub);

            var value = new TextBlock
            {
                FontSize = 13
            };
            // Column 1 is the Auto column, so the value takes only the width of its text and stays
            // at the right edge.
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
            value.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("font.display"));
            value.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("brush.accent"));

            // The star column gives all remaining width to the title panel, which pushes the value
            // to the far right.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 4, 0, 4)
            };
            grid.Children.Add(titlePanel);
            grid.Children.Add(value);
            return grid;
        }

        public static object BuildNoticeCard(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                Margin = new Thickness(0, 0, 0, 10),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(13, 11, 13, 11)
            };
            // Both classes bind to the same IsWarning flag, and the second goes through
            // BoolConverters.Not. True gives "warn" and false gives "info", so only one of the two
            // is set at a time.
            border.BindClass("warn", new ReflectionBinding("IsWarning"), null);
            border.BindClass("info", new ReflectionBinding("IsWarning") { Converter = BoolConverters.Not }, null);

            // The path is a triangle from (12,3) to (2,20) and (22,20), a stroke from y 10 to 15,
            // and a 0.01-wide segment at y 18. With round caps, that last segment draws as a dot.
            var icon = new Path
            {
                Width = 17,
                Height = 17,
                Margin = new Thickness(0, 1, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.6,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Data = Geometry.Parse("M12,3 L2,20 H22 Z M12,10 v5 M12,18 h.01")
            };

            var title = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Bold
            };
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
            title.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("font.ui"));
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("brush.ink"));

            // Wrapping works because the text sits in the star column, which limits it to the
            // card's remaining width.
            var body = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            };
            body.Bind(TextBlock.TextProperty, new ReflectionBinding("Body"));
            body.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("font.ui"));
            body.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("brush.ink.dim"));

            var textPanel = new StackPanel
            {
                Spacing = 2
            };
            Grid.SetColumn(textPanel, 1);
            textPanel.Children.Add(title);
            textPanel.Children.Add(body);

            // The Auto column sizes to the 17-pixel icon plus its margin, and the star column gets
            // the rest for the text.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            grid.Children.Add(icon);
            grid.Children.Add(textPanel);

            border.Child = grid;
            return border;
        }
    }
}
