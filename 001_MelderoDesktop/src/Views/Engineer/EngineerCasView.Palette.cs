/*
 * Builds Avalonia controls in code for the CAS notebook view: parameter action cards, palette
 * sections with their operation buttons, and plain row, stack and grid panels. Each builder
 * returns a new control whose bindings read from the DataContext it inherits, so the caller must
 * place it where that context is the matching item. A palette section lists its Items in a
 * two-column grid with one operation button per item. Buttons and cards reach notebook commands
 * through the DataContext of the nearest enclosing UserControl and pass their own item as the
 * command parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Meldero.Desktop.ViewModels.Engineer;
using Meldero.Desktop.Views.Engineer;

namespace Meldero.Desktop.Views.Engineer;

/// <summary>
/// CAS Notebook 섹션.
/// </summary>
public partial class EngineerCasView : UserControl
{
    public EngineerCasView()
    {
        InitializeComponent();
    }

    private partial class MenuItemBuilders
    {
        public static object BuildSpacedRow(IServiceProvider serviceProvider)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
        }

        public static object BuildCasActionCard(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("eca-p");
            // The 'set' and 'err' style classes follow IsSet and IsInvalid separately, so one card
            // can carry both at once.
            button.BindClass("set", new Binding("IsSet"), null);
            button.BindClass("err", new Binding("IsInvalid"), null);
            button.Margin = new Thickness(7, 0, 0, 0);
            button.Bind(Button.CommandProperty, NotebookBinding("OpenParameterCommand"));
            // An empty Binding passes the card's own DataContext, the parameter item, to
            // OpenParameterCommand.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var keyText = new TextBlock();
            keyText.Classes.Add("k");
            keyText.Bind(TextBlock.TextProperty, new Binding("Key"));

            var valueText = new TextBlock();
            valueText.Classes.Add("v");
            valueText.Bind(TextBlock.TextProperty, new Binding("DisplayValue"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            content.Children.Add(keyText);
            content.Children.Add(valueText);
            button.Content = content;

            return button;
        }

        public static object BuildVerticalStack(IServiceProvider serviceProvider)
        {
            return new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 16
            };
        }

        public static object BuildPaletteSection(IServiceProvider serviceProvider)
        {
            var section = new StackPanel { Spacing = 8 };

            var header = new StackPanel { Orientation = Orientation.Horizontal };

            var headText = new TextBlock();
            headText.Classes.Add("epal-head");
            headText.Bind(TextBlock.TextProperty, new Binding("Title"));
            header.Children.Add(headText);

            var tagText = new TextBlock();
            tagText.Classes.Add("epal-tag");
            tagText.Bind(TextBlock.TextProperty, new Binding("Tag"));
            // While HasTag is false the tag text is hidden, and the header shows only the title.
            tagText.Bind(Visual.IsVisibleProperty, new Binding("HasTag"));
            header.Children.Add(tagText);

            section.Children.Add(header);

            var items = new ItemsControl();
            items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
            // A two-column UniformGrid fills row by row, so five items give three rows with one
            // empty cell.
            items.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildTwoColumnGrid(serviceProvider));
            // The template ignores the item argument because the new button's bindings resolve
            // against the item it receives as DataContext.
            items.ItemTemplate = new FuncDataTemplate<CasPaletteItemViewModel>(
                (item, _) => (Control)BuildOperationButton(serviceProvider));
            section.Children.Add(items);

            return section;
        }

        public static object BuildTwoColumnGrid(IServiceProvider serviceProvider)
        {
            return new UniformGrid { Columns = 2 };
        }

        public static object BuildOperationButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("eopbtn");
            button.BindClass("fn", new Binding("IsAvailable"), null);
            button.Margin = new Thickness(3.5);
            // IsAvailable drives both the 'fn' class and IsEnabled, so an unavailable operation is
            // styled differently and cannot run its command.
            button.Bind(InputElement.IsEnabledProperty, new Binding("IsAvailable"));
            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            button.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
            button.Bind(Button.CommandProperty, NotebookBinding("InsertPaletteItemCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        private static Binding NotebookBinding(string commandName)
        {
            // FindAncestor climbs the visual tree past item templates to the first UserControl and
            // reads the named command from its DataContext, so any nearer UserControl ancestor
            // would be found first.
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }
    }
}
