/*
 * Builds the controls behind the percent view's templates in code rather than markup: an editable
 * row per percent entry, the strip panel and its segments, fixed-layout panels, and stat cells.
 * Each builder returns a fresh control tree, and every ReflectionBinding resolves its path by name
 * against the data context of the item it is shown for. Hue colouring is shared through
 * BindHueClasses, so swatches and segments use the same four background classes.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Controls.Percents;
using Meldero.Desktop.ViewModels.School.Percents;

namespace Meldero.Desktop.Views.School;

public partial class SchoolPercentsView : UserControl
{
    private partial class XamlBuilders
    {
        /// <summary>
        /// Binds each of the four bg-pv classes to the same path, each through its own converter,
        /// so each class is set whenever its converter yields true for the bound value; styles
        /// keyed on these classes supply the actual fill.
        /// </summary>
        private static void BindHueClasses(StyledElement target, string path)
        {
            target.BindClass("bg-pv0", new ReflectionBinding(path) { Converter = PercentConverters.Hue0 }, null);
            target.BindClass("bg-pv1", new ReflectionBinding(path) { Converter = PercentConverters.Hue1 }, null);
            target.BindClass("bg-pv2", new ReflectionBinding(path) { Converter = PercentConverters.Hue2 }, null);
            target.BindClass("bg-pv3", new ReflectionBinding(path) { Converter = PercentConverters.Hue3 }, null);
        }

        /// <summary>
        /// One row per entry: a swatch and label tag on the left, the text field in the middle and
        /// the share on the right.
        /// </summary>
        public static object BuildPercentRowTemplate(IServiceProvider serviceProvider)
        {
            var row = new Border { Margin = new Thickness(0, 0, 0, 0) };
            row.Classes.Add("pct-vrow");
            // The focus and err classes follow the item's IsFocused and IsError values, so styles
            // can mark the active or invalid row.
            row.BindClass("focus", new ReflectionBinding("IsFocused"), null);
            row.BindClass("err", new ReflectionBinding("IsError"), null);

            // With "46,*,Auto", column 0 is a fixed 46 px, column 2 is sized to the share text,
            // and the field in column 1 takes whatever width is left.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("46,*,Auto") };
            row.Child = grid;

            var tagStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(tagStack);
            Grid.SetColumn(tagStack, 0);

            var swatch = new Border { VerticalAlignment = VerticalAlignment.Center };
            tagStack.Children.Add(swatch);
            // A resource observable keeps the swatch on the current theme brush when resources
            // change, without rebuilding the row; at style priority, so the hue classes' fills win.
            swatch.Bind(Border.BackgroundProperty, swatch.GetResourceObservable("brush.accent.soft"), BindingPriority.Style);
            swatch.Classes.Add("pct-sw");
            // The swatch takes its hue from Index, while segments use HueIndex.
            BindHueClasses(swatch, "Index");

            var tag = new TextBlock();
            tagStack.Children.Add(tag);
            tag.Classes.Add("pct-vtag");
            tag.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

            var field = new TextBox();
            grid.Children.Add(field);
            Grid.SetColumn(field, 1);
            field.Classes.Add("pct-field");
            field.PlaceholderText = "—";
            // With PropertyChanged, each keystroke reaches Text immediately rather than only when
            // the field loses focus.
            field.Bind(TextBox.TextProperty, new ReflectionBinding("Text")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

            var share = new TextBlock();
            grid.Children.Add(share);
            Grid.SetColumn(share, 2);
            share.Classes.Add("pct-share");
            share.Bind(TextBlock.TextProperty, new ReflectionBinding("Share"));

            return row;
        }

        /// <summary>
        /// Returns a new instance on each call, because a panel can belong to only one parent.
        /// </summary>
        public static object BuildStripPanel(IServiceProvider serviceProvider)
        {
            return new PercentStripPanel();
        }

        public static object BuildSegmentTemplate(IServiceProvider serviceProvider)
        {
            var segment = new Border { HorizontalAlignment = HorizontalAlignment.Stretch };
            // Segments use the same hue classes as row swatches, read from HueIndex.
            BindHueClasses(segment, "HueIndex");

            var label = new TextBlock();
            segment.Child = label;
            label.Classes.Add("pct-seglabel");
            label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

            return segment;
        }

        public static object BuildTenByTenGrid(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // Template priority ranks below local values, so a value set directly on the grid
            // still wins; 10 × 10 gives 100 equal cells.
            grid.SetValue(UniformGrid.ColumnsProperty, 10, BindingPriority.Template);
            grid.SetValue(UniformGrid.RowsProperty, 10, BindingPriority.Template);
            return grid;
        }

        public static object BuildNineSpacedStack(IServiceProvider serviceProvider)
        {
            var stack = new StackPanel();
            // Sets 9 px spacing between children at template priority, so a local value can
            // override it.
            stack.SetValue(StackPanel.SpacingProperty, 9d, BindingPriority.Template);
            return stack;
        }

        public static object BuildNineSpacedStackPanel(IServiceProvider serviceProvider)
        {
            var stack = new StackPanel();
            stack.SetValue(StackPanel.SpacingProperty, 9d, BindingPriority.Template);
            return stack;
        }

        public static object BuildTightStack(IServiceProvider serviceProvider)
        {
            var stack = new StackPanel();
            // Sets 1 px spacing, which leaves children almost touching.
            stack.SetValue(StackPanel.SpacingProperty, 1d, BindingPriority.Template);
            return stack;
        }

        public static object BuildSingleRowGrid(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // With Rows fixed at 1, all children sit in one row, and the column count follows the
            // number of children, each column getting an equal width.
            grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
            return grid;
        }

        /// <summary>
        /// Stat cell: Lab is shown above Val with 3 px between them, and the accent class on the
        /// value follows Accent.
        /// </summary>
        public static object BuildStatCell(IServiceProvider serviceProvider)
        {
            var cell = new Border();
            cell.Classes.Add("pct-cell-stat");

            var stack = new StackPanel();
            cell.Child = stack;
            stack.Spacing = 3;

            var label = new TextBlock();
            stack.Children.Add(label);
            label.Classes.Add("pct-stat-lab");
            label.Bind(TextBlock.TextProperty, new ReflectionBinding("Lab"));

            var value = new TextBlock();
            stack.Children.Add(value);
            value.Bind(TextBlock.TextProperty, new ReflectionBinding("Val"));
            value.Classes.Add("pct-stat-val");
            value.BindClass("accent", new ReflectionBinding("Accent"), null);

            return cell;
        }

        public static object BuildSingleRowUniformGrid(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // Same single-row layout as BuildSingleRowGrid: every child goes in one row of
            // equal-width columns.
            grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
            return grid;
        }
    }
}
