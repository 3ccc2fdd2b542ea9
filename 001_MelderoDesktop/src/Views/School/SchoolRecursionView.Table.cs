/*
 * Builds the controls of a recursion panel in code and binds them by property name to whatever
 * item each control receives as its DataContext. Token buttons and row buttons send their own item
 * as the command parameter to a command found on the DataContext of the nearest ItemsControl above
 * them. Each row is a button around a bordered grid with an edge strip, an index cell and a nested
 * ItemsControl of value cells. Those value cells are laid out in a UniformGrid whose column count
 * follows the row's cell count.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Meldero.Desktop.ViewModels.School;

namespace Meldero.Desktop.Views.School;

/// <summary>
/// One recursion panel: a horizontal strip of insertable tokens, column headers,
/// and a table of selectable rows, each with an index cell and its value cells.
/// </summary>
public partial class SchoolRecursionView : UserControl
{
    private partial class RecursionViewClosure
    {
        public static WrapPanel BuildRootWrapPanel() => new WrapPanel();

        public static Button BuildTokenButton()
        {
            var button = new Button { Margin = new Thickness(0, 0, 5, 5) };
            button.Classes.Add("rec-token");
            // The "op" class is toggled by the item's IsOperator value, so operator tokens can be
            // styled apart from other tokens.
            button.BindClass("op", new ReflectionBinding("IsOperator"), null);
            BindHues(button);
            // The command is read from the enclosing ItemsControl's DataContext, not from the
            // token item.
            button.Bind(Button.CommandProperty, ParentItemsControlBinding("InsertTokenCommand"));
            // A binding with no path passes the token item itself as the parameter.
            button.Bind(Button.CommandParameterProperty, new ReflectionBinding());
            button.Bind(ContentControl.ContentProperty, new ReflectionBinding("Display"));
            return button;
        }

        public static IDataTemplate BuildTokenTemplate() =>
            new FuncDataTemplate<object>((_, _) => BuildTokenHeaderPanel());

        public static StackPanel BuildTokenHeaderPanel()
        {
            var panel = new StackPanel
            {
                Spacing = 1,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };

            var label = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
            label.Classes.Add("rec-th");
            BindHues(label);
            label.BindClass("sigma", new ReflectionBinding("IsSigma"), null);
            panel.Children.Add(label);

            var subLabel = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            subLabel.Classes.Add("rec-th-sub");
            subLabel.Bind(TextBlock.TextProperty, new ReflectionBinding("SubLabel"));
            panel.Children.Add(subLabel);

            return panel;
        }

        public static IDataTemplate BuildCellTemplate() =>
            new FuncDataTemplate<object>((_, _) => BuildCellText());

        public static TextBlock BuildCellText()
        {
            var cell = new TextBlock();
            cell.Classes.Add("rec-cell");
            cell.BindClass("sigma", new ReflectionBinding("IsSigma"), null);
            cell.BindClass("neg", new ReflectionBinding("IsNegative"), null);
            cell.Bind(TextBlock.TextProperty, new ReflectionBinding("Text"));
            return cell;
        }

        public static IDataTemplate BuildRowTemplate() =>
            new FuncDataTemplate<object>((_, _) => BuildRowButton());

        public static Button BuildRowButton()
        {
            var button = new Button();
            button.Classes.Add("rec-rowbtn");
            // As with token buttons, selection is handled by the command on the list's
            // DataContext, and the parameter is the row item itself.
            button.Bind(Button.CommandProperty, ParentItemsControlBinding("SelectRowCommand"));
            button.Bind(Button.CommandParameterProperty, new ReflectionBinding());

            var row = new Border();
            button.Content = row;
            row.Classes.Add("rec-row");
            row.BindClass("sel", new ReflectionBinding("IsSelected"), null);
            row.BindClass("limit", new ReflectionBinding("IsLimitRow"), null);

            // The columns are a 2-pixel edge strip, a 56-pixel index column, and the remaining
            // width for the value cells.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("2,56,*") };
            row.Child = grid;

            var edge = new Border();
            Grid.SetColumn(edge, 0);
            edge.Classes.Add("rec-rowedge");
            grid.Children.Add(edge);

            var index = new TextBlock();
            Grid.SetColumn(index, 1);
            index.Classes.Add("rec-ncell");
            index.Bind(TextBlock.TextProperty, new ReflectionBinding("IndexText"));
            grid.Children.Add(index);

            var cells = new ItemsControl();
            Grid.SetColumn(cells, 2);
            cells.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Cells"));
            // The cell template is looked up by the "valueCell" key among the resources in scope,
            // and the binding updates if that resource changes.
            cells.Bind(ItemsControl.ItemTemplateProperty, cells.GetResourceObservable("valueCell"));
            cells.ItemsPanel = new FuncTemplate<Panel?>(() => BuildCellsPanel());
            grid.Children.Add(cells);

            return button;
        }

        public static UniformGrid BuildCellsPanel()
        {
            var panel = new UniformGrid();
            // The panel's DataContext is the row item, so a row with 4 cells gets 4 equal columns
            // and all of its cells stay on one line.
            panel.Bind(UniformGrid.ColumnsProperty, new ReflectionBinding("Cells.Count"));
            return panel;
        }

        /// <summary>
        /// The ancestor search starts above the control, so the command comes from the nearest
        /// enclosing ItemsControl's DataContext.
        /// </summary>
        private static ReflectionBinding ParentItemsControlBinding(string commandName) =>
            new ReflectionBinding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };
    }
}
