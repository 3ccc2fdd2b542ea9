/*
 * Builds Avalonia controls in code for data templates, with each static Build method returning a
 * new control tree for one item. Text and classes bind by property name to the item in the
 * DataContext, and fonts and brushes come from resource keys through BindResource. The
 * IServiceProvider argument is not read by any builder.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.ViewModels.School;

namespace Meldero.Desktop.Views.School;

public partial class SchoolDistributionView : UserControl
{
    private partial class ContentBuilder
    {
        /// <summary>
        /// Lays out one row with a thin top rule, the Input text in the left column and the Result
        /// text in the right. With "*,1.2*" and 440 px of width, the columns get 200 px and 240 px.
        /// </summary>
        public static object BuildBorderLayout(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            BindResource(border, Border.BorderBrushProperty, "brush.line");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,1.2*")
            };
            border.Child = grid;

            var input = new TextBlock
            {
                Padding = new Thickness(14, 9, 14, 9),
                TextAlignment = TextAlignment.Right,
                FontSize = 14
            };
            Grid.SetColumn(input, 0);
            // ReflectionBinding looks up "Input" by name at runtime on whatever the DataContext
            // holds, so renaming the view-model property breaks this without a compile error.
            input.Bind(TextBlock.TextProperty, new ReflectionBinding("Input"));
            BindResource(input, TextBlock.FontFamilyProperty, "font.display");
            BindResource(input, TextBlock.ForegroundProperty, "brush.ink");
            grid.Children.Add(input);

            var result = new TextBlock
            {
                Padding = new Thickness(14, 9, 14, 9),
                FontSize = 14,
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(result, 1);
            result.Bind(TextBlock.TextProperty, new ReflectionBinding("Result"));
            BindResource(result, TextBlock.FontFamilyProperty, "font.display");
            BindResource(result, TextBlock.ForegroundProperty, "brush.accent");
            grid.Children.Add(result);

            return border;
        }

        public static object BuildHorizontalStack(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Sets the orientation at Template priority rather than as a local value, so a local
            // value set later still overrides it.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object BuildTraceSegment(IServiceProvider serviceProvider)
        {
            var segment = new TextBlock();
            segment.Bind(TextBlock.TextProperty, new ReflectionBinding("Text"));
            // These class names only change the look through style selectors that match
            // "trace-seg" and "accent".
            segment.Classes.Add("trace-seg");
            // The "accent" class is added while Accent binds to true and removed when it is false.
            segment.BindClass("accent", new ReflectionBinding("Accent"), null);
            return segment;
        }

        public static object BuildGridLayout(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 4, 0, 4)
            };

            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            // With no Grid.SetColumn call, the stack stays in column 0.
            grid.Children.Add(stack);

            var name = new TextBlock
            {
                FontSize = 14
            };
            name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            BindResource(name, TextBlock.FontFamilyProperty, "font.display");
            BindResource(name, TextBlock.ForegroundProperty, "brush.ink");
            stack.Children.Add(name);

            var sub = new TextBlock
            {
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            sub.Bind(TextBlock.TextProperty, new ReflectionBinding("Sub"));
            BindResource(sub, TextBlock.FontFamilyProperty, "font.mono");
            BindResource(sub, TextBlock.ForegroundProperty, "brush.ink.dim");
            stack.Children.Add(sub);

            var value = new TextBlock
            {
                FontSize = 13
            };
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
            BindResource(value, TextBlock.FontFamilyProperty, "font.display");
            BindResource(value, TextBlock.ForegroundProperty, "brush.accent");
            grid.Children.Add(value);

            return grid;
        }

        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            // The lookup starts from this control's place in the tree, so the value updates when
            // the control is attached or the resource changes.
            control.Bind(property, control.GetResourceObservable(key));
        }
    }
}
