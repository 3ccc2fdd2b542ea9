/*
 * Builds, in code, the controls for the equation view's check rows, its three-column grid and its
 * discriminant chips, each as a Border or panel whose text comes from property bindings by name
 * against the current data context. Colours and fonts are looked up by resource key through
 * BindResource rather than set directly. Fixed text, such as the check row's note, is localised
 * through LocExtension and routed through SetText, which handles both a binding and a plain value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using System;
using Path = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.School;

public partial class SchoolEquationView : UserControl
{
    private partial class EquationViewBuilders
    {
        public static object BuildCheckRow(IServiceProvider? serviceProvider)
        {
            var row = new Border
            {
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(11, 11, 11, 11),
                Padding = new Thickness(14, 11, 14, 11),
                Margin = new Thickness(0, 0, 0, 7),
            };
            BindResource(row, Border.BackgroundProperty, "brush.screen");
            BindResource(row, Border.BorderBrushProperty, "brush.line");

            // The outer Auto columns size to the tick and to the right-hand group, so the left
            // side in the star column takes all remaining width and is pushed against the tick.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            row.Child = grid;

            var tick = new Path
            {
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.8,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Data = Geometry.Parse("M4 12 l5 5 L20 5"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            BindResource(tick, Shape.StrokeProperty, "brush.accent");
            grid.Children.Add(tick);

            var lhs = new TextBlock
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 16,
            };
            Grid.SetColumn(lhs, 1);
            // ReflectionBinding resolves "Lhs" by name on the data context at run time, so the row
            // works with any item exposing Lhs and Rhs.
            lhs.Bind(TextBlock.TextProperty, new ReflectionBinding("Lhs"));
            BindResource(lhs, TextBlock.FontFamilyProperty, "font.display");
            BindResource(lhs, TextBlock.ForegroundProperty, "brush.ink");
            grid.Children.Add(lhs);

            var right = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);

            var equals = new TextBlock { Text = "=" };
            BindResource(equals, TextBlock.ForegroundProperty, "brush.ink.dim");
            right.Children.Add(equals);

            var rhs = new TextBlock { FontSize = 16 };
            rhs.Bind(TextBlock.TextProperty, new ReflectionBinding("Rhs"));
            BindResource(rhs, TextBlock.FontFamilyProperty, "font.display");
            BindResource(rhs, TextBlock.ForegroundProperty, "brush.ink");
            right.Children.Add(rhs);

            var note = new TextBlock { FontSize = 10 };
            // ProvideValue may hand back a binding or a ready value, so SetText decides how to
            // apply it.
            SetText(note, new LocExtension("school.equation.linear.lhsEqualsRhs").ProvideValue(serviceProvider));
            BindResource(note, TextBlock.FontFamilyProperty, "font.mono");
            BindResource(note, TextBlock.ForegroundProperty, "brush.accent");
            right.Children.Add(note);

            return row;
        }

        public static object BuildColumnGrid(IServiceProvider? serviceProvider)
        {
            var grid = new UniformGrid();
            // Template priority lets a locally set Columns value still override this default; with
            // Rows unset, seven children give three rows.
            grid.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
            return grid;
        }

        public static object BuildDiscriminantChip(IServiceProvider? serviceProvider)
        {
            var chip = new Border { Margin = new Thickness(0, 0, 8, 0) };
            chip.Classes.Add("eq-disc-chip");
            // The "on" class is present only while Active evaluates to true, letting styles for
            // eq-disc-chip mark the active chip.
            chip.BindClass("on", new ReflectionBinding("Active"), null);

            var stack = new StackPanel { Spacing = 4 };
            chip.Child = stack;

            var symbol = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
            };
            symbol.Bind(TextBlock.TextProperty, new ReflectionBinding("Symbol"));
            BindResource(symbol, TextBlock.FontFamilyProperty, "font.display");
            BindResource(symbol, TextBlock.ForegroundProperty, "brush.ink");
            stack.Children.Add(symbol);

            var caption = new TextBlock
            {
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap,
            };
            caption.Bind(TextBlock.TextProperty, new ReflectionBinding("Caption"));
            BindResource(caption, TextBlock.FontFamilyProperty, "font.ui");
            BindResource(caption, TextBlock.ForegroundProperty, "brush.ink.dim");
            stack.Children.Add(caption);

            return chip;
        }

        private static void SetText(TextBlock target, object? value)
        {
            // A binding is attached so the text follows later changes; any other value is
            // converted once, and null leaves the text empty.
            if (value is BindingBase binding)
            {
                target.Bind(TextBlock.TextProperty, binding);
            }
            else
            {
                target.Text = value?.ToString();
            }
        }
    }
}
