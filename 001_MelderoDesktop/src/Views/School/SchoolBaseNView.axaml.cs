/*
 * Builds, in code, the controls for a row of bits and a two-column work row. Every binding is a
 * reflection binding by property name, resolved against the DataContext at the point where the
 * control sits. BuildBitsList plugs BuildHorizontalStack in as its items panel and BuildBitCell in
 * as its item template. Each cell reads its look, glyph and index from its own bit item and sends
 * clicks to a command on the enclosing UserControl's DataContext.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Meldero.Desktop.Views.School;

public partial class SchoolBaseNView : UserControl
{
    private partial class SchoolBitViewBuilder
    {
        /// <summary>
        /// Both templates are factories, so Avalonia calls them to make a fresh panel and a fresh
        /// cell for each generated item rather than sharing one control.
        /// </summary>
        public static object BuildBitsList(IServiceProvider serviceProvider)
        {
            var bitsList = new ItemsControl();
            bitsList.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Bits"));
            bitsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildHorizontalStack(serviceProvider));
            bitsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildBitCell(serviceProvider));
            return bitsList;
        }

        public static object BuildHorizontalStack(IServiceProvider serviceProvider)
        {
            var stack = new StackPanel();
            // These values are set at template priority, so a local value set on the panel later
            // still overrides them.
            stack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            stack.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
            return stack;
        }

        public static object BuildBitCell(IServiceProvider serviceProvider)
        {
            var cell = new StackPanel
            {
                Spacing = 3,
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            var bitButton = new Button();
            cell.Children.Add(bitButton);
            bitButton.Classes.Add("bn-cell");
            // Each class is present only while its flag is true, so styles such as bn-cell.one or
            // bn-cell.focus switch on per bit, and several can apply at once.
            bitButton.BindClass("one", new ReflectionBinding("IsOne"), null);
            bitButton.BindClass("zero", new ReflectionBinding("IsZero"), null);
            bitButton.BindClass("sign", new ReflectionBinding("IsSign"), null);
            bitButton.BindClass("focus", new ReflectionBinding("IsFocus"), null);
            bitButton.Bind(ContentControl.ContentProperty, new ReflectionBinding("Glyph"));
            // The cell's DataContext is the bit item, so the command is found on the DataContext
            // of the nearest UserControl ancestor.
            bitButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.ToggleBitCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                },
            });
            // An empty path binds to the bit item itself, which tells the command which bit was
            // clicked.
            bitButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());

            var indexText = new TextBlock();
            cell.Children.Add(indexText);
            indexText.Classes.Add("bn-ix");
            indexText.BindClass("sign", new ReflectionBinding("IsSign"), null);
            indexText.Bind(TextBlock.TextProperty, new ReflectionBinding("Index"));

            return cell;
        }

        public static object BuildBitRowGrid(IServiceProvider serviceProvider)
        {
            // The star column takes the leftover width and the Auto column fits the value, so a
            // long Op is trimmed with an ellipsis while Value stays whole.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 3, 0, 3),
            };

            var opText = new TextBlock();
            row.Children.Add(opText);
            opText.Classes.Add("bn-work");
            opText.Bind(TextBlock.TextProperty, new ReflectionBinding("Op"));
            opText.TextTrimming = TextTrimming.CharacterEllipsis;

            var valueText = new TextBlock();
            row.Children.Add(valueText);
            Grid.SetColumn(valueText, 1);
            valueText.Classes.Add("bn-work");
            valueText.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
            valueText.Margin = new Thickness(8, 0, 0, 0);
            // The brush comes from a resource lookup that is observed, so the text colour follows
            // later changes to that resource.
            valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("brush.ink"));

            return row;
        }
    }
}
