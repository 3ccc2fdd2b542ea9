/*
 * Builds, in code, the visual tree for the statistics worksheet's data rows: two identical
 * vertically spaced panels, plus a row holding an index label, x and y input cells and a remove
 * button drawn as a cross. The row's bindings resolve against its data context (IndexLabel, XText,
 * YText, IsInvalid, RemoveCommand). Every localised tooltip or automation name passes through
 * ApplyLocalised, which hands the builder's IServiceProvider to LocExtension.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.Views.Financial;

/// <summary>
///     Statistics worksheet view: a list of indexed x/y data rows.
/// </summary>
public partial class StatisticsWorksheetView : UserControl
{
    private partial class XamlViewBuilders
    {
        public static object BuildSpacedPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority lets a local value set later on the panel still take precedence,
            // while a normal style setter does not.
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        }

        public static object BuildStatisticsRow(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("fstat-row");

            // Columns 1, 3 and 5 are 9-pixel gaps, so the children sit in columns 0, 2, 4 and 6: a
            // 34-pixel index, two equal star-sized value cells and a 26-pixel button.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("34,9,*,9,*,9,26") };
            row.Child = grid;

            var indexLabel = new TextBlock();
            grid.Children.Add(indexLabel);
            Grid.SetColumn(indexLabel, 0);
            indexLabel.Classes.Add("fstat-rl");
            indexLabel.Bind(TextBlock.TextProperty, new Binding("IndexLabel"));

            var xCell = BuildValueCell(serviceProvider, "x", "XText",
                "financial.statistics.tip.rowX", "financial.statistics.xValueName");
            grid.Children.Add(xCell);
            Grid.SetColumn(xCell, 2);

            var yCell = BuildValueCell(serviceProvider, "y", "YText",
                "financial.statistics.tip.rowY", "financial.statistics.yValueName");
            grid.Children.Add(yCell);
            Grid.SetColumn(yCell, 4);
            // Only the y cell receives the "invalid" class, and it has it only while IsInvalid is
            // true.
            yCell.BindClass("invalid", new Binding("IsInvalid"), null!);

            var removeButton = new Button();
            grid.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 6);
            removeButton.Classes.Add("tool");
            removeButton.VerticalAlignment = VerticalAlignment.Center;
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            // The button shows only an icon, so its automation name supplies the text that
            // accessibility tools read.
            ApplyLocalised(removeButton, AutomationProperties.NameProperty, "financial.statistics.removeName", serviceProvider);

            // Two diagonal strokes inside a 12×12 box draw an X, and Stretch.None keeps those
            // coordinates unscaled.
            var cross = new Path
            {
                Data = Geometry.Parse("M 2,2 L 10,10 M 10,2 L 2,10"),
                StrokeThickness = 1.4,
                StrokeLineCap = PenLineCap.Round,
                Width = 12d,
                Height = 12d,
                Stretch = Stretch.None
            };
            // The stroke follows the ancestor Button's Foreground, so the cross changes colour
            // whenever the button's foreground changes.
            cross.Bind(Shape.StrokeProperty, new Binding(nameof(TemplatedControl.Foreground))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            });
            removeButton.Content = cross;

            return row;
        }

        public static object BuildSpacedPanelAlt(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// Builds one bordered cell: a fixed caption ("x" or "y") in an Auto column and a TextBox
        /// in the remaining space, with tipKey and nameKey used as localisation keys.
        /// </summary>
        private static Border BuildValueCell(IServiceProvider serviceProvider, string caption, string valuePath,
            string tipKey, string nameKey)
        {
            var cell = new Border();
            cell.Classes.Add("fstat-cell");
            ApplyLocalised(cell, ToolTip.TipProperty, tipKey, serviceProvider);

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            cell.Child = grid;

            var captionBlock = new TextBlock();
            grid.Children.Add(captionBlock);
            Grid.SetColumn(captionBlock, 0);
            captionBlock.Classes.Add("fstat-ct");
            captionBlock.Text = caption;

            var input = new TextBox();
            grid.Children.Add(input);
            Grid.SetColumn(input, 1);
            input.Classes.Add("fws-input");
            input.FontSize = 18d;
            input.Bind(TextBox.TextProperty, new Binding(valuePath)
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
            });
            ApplyLocalised(input, AutomationProperties.NameProperty, nameKey, serviceProvider);

            return cell;
        }

        /// <summary>
        /// LocExtension may return either a binding or a plain value, so the result is bound when
        /// it is a BindingBase and assigned directly otherwise.
        /// </summary>
        private static void ApplyLocalised(AvaloniaObject target, AvaloniaProperty property, string key,
            IServiceProvider serviceProvider)
        {
            var value = new LocExtension(key).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
