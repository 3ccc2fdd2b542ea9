/*
 * Builds, in code, the visual tree for one item of the primitive list in SchoolGraph3DView: a
 * Border holding a header row above a panel of coordinate text boxes. Every control binds by path
 * to the item's data context (IsSelected, IsEnabled, Kind, DisplayName, P1X to P2Z, Scalar1,
 * Scalar2), so the row follows whichever item it is attached to. BuildContent composes BuildHeader
 * and BuildEditors. The editor panel holds one grid per kind (Line, Sphere, Plane, Cylinder), and
 * each grid is shown only where Graph3DConverters.EnumEquals accepts Kind with that grid's name.
 * The service provider is passed down both to find the owning view for the press handler and to
 * resolve localised labels.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.School;
using Path = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.School;

public partial class SchoolGraph3DView : UserControl
{
    private partial class XamlClosure_51
    {
        /// <summary>
        /// Builds one row of the primitive list: a header with the enable
        /// switch, the kind icon, the name and a remove button, followed by
        /// the kind-specific coordinate fields shown while the row is selected.
        /// </summary>
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var row = new Border { Margin = new Thickness(0, 0, 0, 8) };
            row.Classes.Add("g3-prim");
            // The "sel" class follows IsSelected. The "!IsEnabled" path uses binding negation, so
            // a disabled item gets the "off" class.
            row.BindClass("sel", new Binding("IsSelected"), null);
            row.BindClass("off", new Binding("!IsEnabled"), null);
            // The press handler is attached only when the root object is a SchoolGraph3DView;
            // otherwise the row still renders but wires no press handling. With Bubble included,
            // presses on inner controls reach the handler as they bubble up, unless a control
            // marks them handled first.
            if (serviceProvider.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider { RootObject: SchoolGraph3DView view })
            {
                row.AddHandler(InputElement.PointerPressedEvent,
                    new EventHandler<PointerPressedEventArgs>(view.OnPrimitiveRowPressed),
                    RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }

            var content = new StackPanel();
            row.Child = content;
            // The StackPanel stacks the header above the editors, so the coordinate fields open
            // below the name row.
            content.Children.Add(BuildHeader());
            content.Children.Add(BuildEditors(serviceProvider));
            return row;
        }

        // ── Header: enable switch, kind icon, name, remove button ──────────────
        private static Grid BuildHeader()
        {
            // The switch and icon size to their content, the name takes the remaining width, and
            // the remove button sits at the right edge.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                Margin = new Thickness(11, 9, 11, 9),
            };

            var enabledSwitch = new ToggleSwitch { VerticalAlignment = VerticalAlignment.Center };
            enabledSwitch.Classes.Add("pill-switch");
            // The binding is TwoWay, so flipping the switch writes IsEnabled back to the item,
            // which also toggles the row's "off" class.
            enabledSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled") { Mode = BindingMode.TwoWay });
            Grid.SetColumn(enabledSwitch, 0);
            header.Children.Add(enabledSwitch);

            var icon = new Path
            {
                Stretch = Stretch.Uniform,
                Width = 14,
                Height = 14,
                Stroke = Brushes.White,
                StrokeThickness = 1.7,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
            };
            // Both the icon geometry and the badge background are derived from Kind through
            // converters, while the stroke stays white.
            icon.Bind(Path.DataProperty, new Binding("Kind") { Converter = Graph3DConverters.PrimitiveKindIcon });
            var iconBadge = new Border { Margin = new Thickness(9, 0, 0, 0), Child = icon };
            iconBadge.Classes.Add("g3-prim-ic");
            iconBadge.Bind(Border.BackgroundProperty, new Binding("Kind") { Converter = Graph3DConverters.PrimitiveKindBrush });
            Grid.SetColumn(iconBadge, 1);
            header.Children.Add(iconBadge);

            var name = new TextBlock { Margin = new Thickness(9, 0, 0, 0) };
            name.Classes.Add("g3-prim-name");
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            Grid.SetColumn(name, 2);
            header.Children.Add(name);

            var removeGlyph = new Path
            {
                Stretch = Stretch.Uniform,
                Width = 13,
                Height = 13,
                StrokeThickness = 1.7,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Data = Geometry.Parse("M6,6 L18,18 M18,6 L6,18"),
            };
            // The X glyph takes its stroke from the enclosing Button's Foreground, so any style
            // that recolours the button also recolours the glyph.
            removeGlyph.Bind(Path.StrokeProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
            });
            var removeButton = new Button { Content = removeGlyph };
            removeButton.Classes.Add("g3-x");
            // The command is read from the DataContext of the nearest ItemsControl ancestor, not
            // from the item. The empty Binding below passes the item itself as the command
            // parameter, which identifies the entry to remove.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemovePrimitiveCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            });
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            Grid.SetColumn(removeButton, 3);
            header.Children.Add(removeButton);

            return header;
        }

        // ── Kind-specific editors, visible while the row is selected ───────────
        private static Panel BuildEditors(IServiceProvider serviceProvider)
        {
            var editors = new Panel { Margin = new Thickness(11, 0, 11, 11) };
            // The whole editor block is hidden unless the row is selected; within it, visibility
            // narrows further by Kind.
            editors.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

            // Every kind reuses the same P1X to P2Z and Scalar1/Scalar2 properties, and only the
            // labels shown above them differ. The rows string gives one Auto row per line of
            // fields.
            var line = CreateEditorGrid("Line", "Auto,Auto");
            AddField(line, 0, 0, FieldLabel("AX"), "P1X");
            AddField(line, 0, 1, FieldLabel("AY"), "P1Y");
            AddField(line, 0, 2, FieldLabel("AZ"), "P1Z");
            AddField(line, 1, 0, FieldLabel("BX"), "P2X");
            AddField(line, 1, 1, FieldLabel("BY"), "P2Y");
            AddField(line, 1, 2, FieldLabel("BZ"), "P2Z");
            editors.Children.Add(line);

            var sphere = CreateEditorGrid("Sphere", "Auto,Auto");
            AddField(sphere, 0, 0, FieldLabel("CX"), "P1X");
            AddField(sphere, 0, 1, FieldLabel("CY"), "P1Y");
            AddField(sphere, 0, 2, FieldLabel("CZ"), "P1Z");
            // A span of 3 stretches the radius box across all three columns of its row.
            AddField(sphere, 1, 0, LocalisedFieldLabel("school.graph3d.radius", serviceProvider), "Scalar1", 3);
            editors.Children.Add(sphere);

            var plane = CreateEditorGrid("Plane", "Auto,Auto,Auto");
            AddField(plane, 0, 0, FieldLabel("PX"), "P1X");
            AddField(plane, 0, 1, FieldLabel("PY"), "P1Y");
            AddField(plane, 0, 2, FieldLabel("PZ"), "P1Z");
            AddField(plane, 1, 0, FieldLabel("NX"), "P2X");
            AddField(plane, 1, 1, FieldLabel("NY"), "P2Y");
            AddField(plane, 1, 2, FieldLabel("NZ"), "P2Z");
            AddField(plane, 2, 0, LocalisedFieldLabel("school.graph3d.size", serviceProvider), "Scalar1", 3);
            editors.Children.Add(plane);

            var cylinder = CreateEditorGrid("Cylinder", "Auto,Auto,Auto");
            AddField(cylinder, 0, 0, FieldLabel("BX"), "P1X");
            AddField(cylinder, 0, 1, FieldLabel("BY"), "P1Y");
            AddField(cylinder, 0, 2, FieldLabel("BZ"), "P1Z");
            AddField(cylinder, 1, 0, FieldLabel("UX"), "P2X");
            AddField(cylinder, 1, 1, FieldLabel("UY"), "P2Y");
            AddField(cylinder, 1, 2, FieldLabel("UZ"), "P2Z");
            // The cylinder places radius and height side by side in row 2, each one column wide.
            AddField(cylinder, 2, 0, LocalisedFieldLabel("school.graph3d.radius", serviceProvider), "Scalar1");
            AddField(cylinder, 2, 1, LocalisedFieldLabel("school.graph3d.height", serviceProvider), "Scalar2");
            editors.Children.Add(cylinder);

            return editors;
        }

        private static Grid CreateEditorGrid(string kind, string rows)
        {
            // Columns are fixed at three equal star widths, so each X/Y/Z triple shares the row
            // evenly; only the row count varies with the rows argument.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                RowDefinitions = new RowDefinitions(rows),
                ColumnSpacing = 6,
                RowSpacing = 6,
            };
            // The kind name is passed as the converter parameter and compared with the item's
            // Kind.
            grid.Bind(Visual.IsVisibleProperty, new Binding("Kind")
            {
                Converter = Graph3DConverters.EnumEquals,
                ConverterParameter = kind,
            });
            return grid;
        }

        private static void AddField(Grid grid, int row, int column, TextBlock label, string valuePath, int columnSpan = 1)
        {
            var value = new TextBox();
            value.Classes.Add("g3-fld-val");
            // The binding is TwoWay, so edited text is written back to the property named by
            // valuePath through the binding's own conversion.
            value.Bind(TextBox.TextProperty, new Binding(valuePath) { Mode = BindingMode.TwoWay });

            var field = new StackPanel();
            field.Children.Add(label);
            field.Children.Add(value);
            Grid.SetRow(field, row);
            Grid.SetColumn(field, column);
            // The column span is set only when it exceeds the default of 1.
            if (columnSpan > 1)
                Grid.SetColumnSpan(field, columnSpan);
            grid.Children.Add(field);
        }

        private static TextBlock FieldLabel(string text)
        {
            var label = new TextBlock { Text = text };
            label.Classes.Add("g3-fld-label");
            return label;
        }

        private static TextBlock LocalisedFieldLabel(string key, IServiceProvider serviceProvider)
        {
            var label = new TextBlock();
            label.Classes.Add("g3-fld-label");
            // ProvideValue may return a binding or a plain value. A binding is attached to Text,
            // so the label follows its source; any other result is stored as its string, and a
            // null result leaves Text null.
            var text = new LocExtension(key).ProvideValue(serviceProvider);
            if (text is BindingBase binding)
                label.Bind(TextBlock.TextProperty, binding);
            else
                label.Text = text?.ToString();
            return label;
        }
    }
}
