/*
 * Builds in code, without XAML, the controls for one equation step card and for a bracketed linear
 * grid. Each control binds by property name to its inherited DataContext, and brushes and fonts
 * come from resource keys through BindResource. The matrix ItemsControl takes its panel from
 * BuildMatrixPanel and one control per cell from BuildMatrixCell. BuildLinearTemplate wraps
 * BuildLinearBracket in a data template, and that bracket lays out the LinearGrid items between
 * two drawn bracket edges.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.ViewModels.School.Equation;

namespace Meldero.Desktop.Views.School;

/// <summary>
/// View :: one transcript entry. Thin: lays out the ViewModel's
/// already-derived strings/flags — all formatting lives in
/// <see cref="Desktop.ViewModels.School.Equation.SchoolEquationVM"/>.
/// </summary>
public partial class SchoolEquationView : UserControl
{
    private partial class EquationViewBuilders
    {
        public static object BuildStepCard(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(15, 12, 15, 12),
                Margin = new Thickness(0, 0, 0, 9),
            };
            // Binding the resources, rather than reading them once, keeps the card in step with
            // resource changes such as a theme switch.
            BindResource(card, Border.BackgroundProperty, "brush.screen");
            BindResource(card, Border.BorderBrushProperty, "brush.line");
            // Opacity follows the step's Pending flag through a converter, so a pending step is
            // drawn with whatever opacity that converter returns.
            card.Bind(Visual.OpacityProperty,
                new ReflectionBinding("Pending") { Converter = EquationConverters.PendingOpacity });

            // The Auto column fits the step number badge to its content, and the star column gives
            // the rest of the width to the body.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            card.Child = row;

            var stepNumber = new Border { VerticalAlignment = VerticalAlignment.Top };
            stepNumber.Classes.Add("eq-step-num");
            row.Children.Add(stepNumber);
            var indexText = new TextBlock();
            indexText.Bind(TextBlock.TextProperty, new ReflectionBinding("Index"));
            stepNumber.Child = indexText;

            var body = new StackPanel { Spacing = 8, Margin = new Thickness(12, 0, 0, 0) };
            // Without this the body would default to column 0 and overlap the step number.
            Grid.SetColumn(body, 1);
            row.Children.Add(body);

            var title = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            };
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
            BindResource(title, TextBlock.FontFamilyProperty, "font.ui");
            BindResource(title, TextBlock.ForegroundProperty, "brush.ink.dim");
            body.Children.Add(title);

            var expression = new TextBlock
            {
                FontSize = 18,
                TextWrapping = TextWrapping.Wrap,
            };
            expression.Bind(TextBlock.TextProperty, new ReflectionBinding("Expression"));
            // The expression line collapses when the step has no expression, leaving only the
            // title.
            expression.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasExpression"));
            BindResource(expression, TextBlock.FontFamilyProperty, "font.display");
            BindResource(expression, TextBlock.ForegroundProperty, "brush.ink");
            body.Children.Add(expression);

            var matrix = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildMatrixPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildMatrixCell(serviceProvider)),
            };
            matrix.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasMatrix"));
            // Cells come from a nested path, so each generated cell control gets one cell item as
            // its DataContext.
            matrix.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Matrix.Cells"));
            body.Children.Add(matrix);

            return card;
        }

        public static object BuildMatrixPanel(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // Matrix.Columns resolves against the step, not a cell, because the panel inherits the
            // ItemsControl's DataContext; with Columns 3 and six cells the grid wraps into two
            // rows.
            grid.Bind(UniformGrid.ColumnsProperty, new ReflectionBinding("Matrix.Columns"));
            return grid;
        }

        public static object BuildMatrixCell(IServiceProvider serviceProvider)
        {
            var cell = new Border { Margin = new Thickness(3) };
            cell.Classes.Add("eq-mcell");
            // The "neg" class is present only while the cell's Negative value is true, so styles
            // for eq-mcell.neg apply to those cells alone.
            cell.BindClass("neg", new ReflectionBinding("Negative"), null);

            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new ReflectionBinding("Text"));
            cell.Child = text;
            return cell;
        }

        /// <summary>
        /// Returns a template rather than a control, so each item it is applied to gets its own new
        /// bracket.
        /// </summary>
        public static object BuildLinearTemplate(IServiceProvider serviceProvider) =>
            new FuncDataTemplate<object>((_, _) => (Control)BuildLinearBracket(serviceProvider));

        public static object BuildLinearBracket(IServiceProvider serviceProvider)
        {
            var bracket = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Left,
            };

            // Drawing only the top, left and bottom edges, with rounded left corners, gives a
            // 3-pixel-wide opening bracket shape.
            var left = new Border
            {
                Width = 3,
                BorderThickness = new Thickness(1.5, 1.5, 0, 1.5),
                CornerRadius = new CornerRadius(3, 0, 0, 3),
            };
            BindResource(left, Border.BorderBrushProperty, "brush.ink.dim");
            bracket.Children.Add(left);

            var grid = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildColumnsGrid(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildNegativeCell(serviceProvider)),
            };
            // LinearGrid resolves against the DataContext that the template is given.
            grid.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("LinearGrid"));
            bracket.Children.Add(grid);

            // This mirrors the left edge by drawing the top, right and bottom sides, which closes
            // the bracket.
            var right = new Border
            {
                Width = 3,
                BorderThickness = new Thickness(0, 1.5, 1.5, 1.5),
                CornerRadius = new CornerRadius(0, 3, 3, 0),
            };
            BindResource(right, Border.BorderBrushProperty, "brush.ink.dim");
            bracket.Children.Add(right);

            return bracket;
        }

        /// <summary>
        /// GetResourceObservable looks the key up from the control's place in the tree and pushes
        /// new values when the resource changes.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key) =>
            target.Bind(property, target.GetResourceObservable(key));
    }
}
