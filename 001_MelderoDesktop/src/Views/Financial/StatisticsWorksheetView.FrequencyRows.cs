/*
 * Builds one row of a statistics worksheet in code: an index label, an x-value input, a frequency
 * input and a remove button, laid out in a seven-column grid. Every binding path (IndexLabel,
 * XText, YText, IsInvalid, RemoveCommand) resolves against the row's DataContext. BuildContent
 * assembles the row and calls CreateInputGrid for both input cells. Localised tooltips and
 * accessible names go through ApplyMarkupValue, because a LocExtension may yield either a binding
 * or a plain value.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.Views.Financial;

public partial class StatisticsWorksheetView : UserControl
{
    public StatisticsWorksheetView()
    {
        InitializeComponent();
    }

    private partial class XamlViewBuilders
    {
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("fstat-row");

            // Columns 1, 3 and 5 are fixed 9-pixel gaps with no children. Content sits in columns
            // 0, 2, 4 and 6, and only the value cell in column 2 stretches with the available
            // width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(34, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(9, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(9, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(80, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(9, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(26, GridUnitType.Pixel))
                }
            };
            row.Child = grid;

            var indexLabel = new TextBlock();
            Grid.SetColumn(indexLabel, 0);
            indexLabel.Classes.Add("fstat-rl");
            indexLabel.Bind(TextBlock.TextProperty, new Binding("IndexLabel"));
            grid.Children.Add(indexLabel);

            var valueCell = new Border();
            Grid.SetColumn(valueCell, 2);
            valueCell.Classes.Add("fstat-cell");
            ApplyMarkupValue(valueCell, ToolTip.TipProperty,
                new LocExtension("financial.statistics.tip.rowX").ProvideValue(serviceProvider));
            valueCell.Child = CreateInputGrid("x", 18, "XText", "financial.statistics.xValueName", serviceProvider);
            grid.Children.Add(valueCell);

            var frequencyCell = new Border();
            Grid.SetColumn(frequencyCell, 4);
            frequencyCell.Classes.Add("fstat-cell");
            // Toggles the "invalid" style class on the frequency cell alone while IsInvalid is
            // true; the value cell has no such binding.
            frequencyCell.BindClass("invalid", new Binding("IsInvalid"), null);
            ApplyMarkupValue(frequencyCell, ToolTip.TipProperty,
                new LocExtension("financial.statistics.tip.rowFreq").ProvideValue(serviceProvider));
            frequencyCell.Child = CreateInputGrid("×", 17, "YText", "financial.statistics.freqName", serviceProvider);
            grid.Children.Add(frequencyCell);

            var removeButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(removeButton, 6);
            removeButton.Classes.Add("tool");
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            ApplyMarkupValue(removeButton, AutomationProperties.NameProperty,
                new LocExtension("financial.statistics.removeName").ProvideValue(serviceProvider));

            var cross = new Path
            {
                Data = Geometry.Parse("M 2,2 L 10,10 M 10,2 L 2,10"),
                StrokeThickness = 1.4,
                StrokeLineCap = PenLineCap.Round,
                Width = 12,
                Height = 12,
                Stretch = Stretch.None
            };
            // The cross has no stroke of its own. It takes the Foreground of its nearest Button
            // ancestor, so its colour follows whatever the button's styles set for each state.
            cross.Bind(Shape.StrokeProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Button)
                }
            });
            removeButton.Content = cross;
            grid.Children.Add(removeButton);

            return row;
        }

        /// <summary>
        /// Returns a two-column grid with the prefix text in an Auto column sized to the text and
        /// the TextBox filling the remaining star width. The path argument is the DataContext
        /// property the TextBox binds to.
        /// </summary>
        private static Grid CreateInputGrid(string prefix, double fontSize, string path, string nameKey, IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                }
            };

            var prefixText = new TextBlock();
            Grid.SetColumn(prefixText, 0);
            prefixText.Classes.Add("fstat-ct");
            prefixText.Text = prefix;
            grid.Children.Add(prefixText);

            var input = new TextBox();
            Grid.SetColumn(input, 1);
            input.Classes.Add("fws-input");
            input.FontSize = fontSize;
            // TwoWay with LostFocus means the source property is written only when the box loses
            // focus, not on every keystroke. Validation that depends on XText or YText therefore
            // updates after the user leaves the field.
            input.Bind(TextBox.TextProperty, new Binding(path)
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
            });
            ApplyMarkupValue(input, AutomationProperties.NameProperty,
                new LocExtension(nameKey).ProvideValue(serviceProvider));
            grid.Children.Add(input);

            return grid;
        }

        /// <summary>
        /// A BindingBase is attached with Bind so the property keeps tracking its source, for
        /// example when the language changes. Any other value is assigned once with SetValue.
        /// </summary>
        private static void ApplyMarkupValue(AvaloniaObject target, AvaloniaProperty property, object value)
        {
            if (value is BindingBase binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
