/*
 * Builds the school inequality view's controls in code rather than from parsed markup: the
 * constructor runs InitializeComponent, which hands the control to Populate. The nested
 * TemplateBuilders class holds static factories, each returning a new control tree for a template
 * slot: label/value rows, horizontal panels, header cells and inequality rows. An inequality row
 * nests an ItemsControl that uses two of the other factories, one for its panel and one per cell.
 * Style classes such as sat, pos and negsign are toggled from boolean item properties.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Meldero.Desktop.ViewModels;

namespace Meldero.Desktop.Views.School;

public partial class SchoolInequalityView : UserControl
{
    public SchoolInequalityView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        Populate(this);
    }

    private class TemplateBuilders
    {
        /// <summary>
        /// Returns a two-column row: the label takes the remaining width and may be cut with an
        /// ellipsis, while the value column sizes to its text.
        /// </summary>
        public static object BuildLabelValueGrid(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 3, 0, 3)
            };

            var label = new TextBlock();
            grid.Children.Add(label);
            // ReflectionBinding resolves "Label" by name against the DataContext at runtime, so
            // renaming that property is not caught by the compiler.
            label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
            // GetResourceObservable follows the resource by key, so a later change to "font.mono"
            // or "brush.ink.dim" reaches the text.
            label.Bind(TextBlock.FontFamilyProperty, label.GetResourceObservable("font.mono"));
            label.FontSize = 11;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("brush.ink.dim"));

            var value = new TextBlock();
            grid.Children.Add(value);
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
            value.Margin = new Thickness(8, 0, 0, 0);
            value.Bind(TextBlock.FontFamilyProperty, value.GetResourceObservable("font.mono"));
            value.FontSize = 11;
            value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("brush.ink.dim"));

            return grid;
        }

        public static object BuildHorizontalStackPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority sets the orientation as a default that a locally set value can
            // still override.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object BuildHorizontalStackPanelAlt(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object BuildHeaderBorder(IServiceProvider serviceProvider)
        {
            var border = new Border();
            border.Classes.Add("iq-sc-head");
            // BindClass adds the "sat" class while Satisfies is true and removes it when false,
            // letting styles mark satisfied headers.
            border.BindClass("sat", new ReflectionBinding("Satisfies"), null);

            var text = new TextBlock();
            border.Child = text;
            text.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
            text.TextWrapping = TextWrapping.Wrap;

            return border;
        }

        public static object BuildInequalityRow(IServiceProvider serviceProvider)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            var labelBorder = new Border();
            row.Children.Add(labelBorder);
            labelBorder.Classes.Add("iq-sc-label");
            // Fixed widths line cells up into columns across rows: with three cells a row is 130 +
            // 3 × 110 = 460 wide.
            labelBorder.Width = 130;

            var labelText = new TextBlock();
            labelBorder.Child = labelText;
            labelText.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

            var cells = new ItemsControl();
            row.Children.Add(cells);
            cells.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Cells"));
            // FuncTemplate calls the factory each time a panel is needed, so every ItemsControl
            // gets its own StackPanel instance.
            cells.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildItemsPanel(serviceProvider));
            // Both arguments are ignored; each cell reaches its item through the inherited
            // DataContext rather than through the parameter.
            cells.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildCellBorder(serviceProvider));

            return row;
        }

        public static object BuildItemsPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object BuildCellBorder(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                Width = 110
            };
            border.Classes.Add("iq-sc-cell");
            // Three independent boolean bindings can apply several classes at once, so styles must
            // handle combinations such as sat together with pos.
            border.BindClass("sat", new ReflectionBinding("Satisfies"), null);
            border.BindClass("pos", new ReflectionBinding("IsPositive"), null);
            border.BindClass("negsign", new ReflectionBinding("IsNegative"), null);

            var text = new TextBlock();
            border.Child = text;
            text.Bind(TextBlock.TextProperty, new ReflectionBinding("Text"));

            return border;
        }
    }
}
