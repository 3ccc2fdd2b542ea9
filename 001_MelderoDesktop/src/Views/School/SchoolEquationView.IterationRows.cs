/*
 * Builds the visual for one row of the equation table: a top-bordered three-column grid whose text
 * blocks show the row's Index, X and Fx values from the data context. Fonts and brushes come from
 * named theme resources rather than fixed values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace Meldero.Desktop.Views.School;

/// <summary>
/// Equation table view; each row shows the index, X and ƒ(X).
/// </summary>
public partial class SchoolEquationView : UserControl
{
    private partial class EquationViewBuilders
    {
        /// <summary>
        /// The row is built entirely in code, so each property name and resource key below must
        /// match the data object and the theme.
        /// </summary>
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(14, 11, 14, 11),
            };
            // Binding to the resource observable keeps the brush in step with "brush.line"
            // whenever that resource's value changes.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("brush.line"));

            // The first column is fixed at 60 px and the rest is split evenly; for example, 460 px
            // wide minus 28 px padding leaves 372 px, or 186 px each for X and ƒ(X).
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("60,*,*") };
            border.Child = grid;

            var index = new TextBlock { FontSize = 12 };
            grid.Children.Add(index);
            // ReflectionBinding looks up "Index" by name at run time, so renaming the row property
            // silently blanks this cell.
            index.Bind(TextBlock.TextProperty, new ReflectionBinding("Index"));
            index.Bind(TextBlock.FontFamilyProperty, index.GetResourceObservable("font.mono"));
            index.Bind(TextBlock.ForegroundProperty, index.GetResourceObservable("brush.ink.dim"));

            var x = new TextBlock { FontSize = 14 };
            grid.Children.Add(x);
            // The index cell uses column 0 by default, so only the X and ƒ(X) cells set a column.
            Grid.SetColumn(x, 1);
            x.Bind(TextBlock.TextProperty, new ReflectionBinding("X"));
            x.Bind(TextBlock.FontFamilyProperty, x.GetResourceObservable("font.display"));
            x.Bind(TextBlock.ForegroundProperty, x.GetResourceObservable("brush.ink"));

            var fx = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                FontSize = 14,
            };
            grid.Children.Add(fx);
            Grid.SetColumn(fx, 2);
            fx.Bind(TextBlock.TextProperty, new ReflectionBinding("Fx"));
            fx.Bind(TextBlock.FontFamilyProperty, fx.GetResourceObservable("font.display"));
            fx.Bind(TextBlock.ForegroundProperty, fx.GetResourceObservable("brush.ink"));

            return border;
        }
    }
}
