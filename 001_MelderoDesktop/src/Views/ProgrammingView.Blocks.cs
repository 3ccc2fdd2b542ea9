/*
 * Builds, in code, the visual tree for one program block: a styled row showing the block's
 * category tag and label, a context menu of block commands, and a nested list that renders child
 * blocks with the view's "BlockTemplate" resource. The builder finds the owning ProgrammingView
 * through the XAML service provider and attaches that view's tap handlers to each block border. A
 * single tap selects the block in the page view model, and a double tap either toggles expansion
 * or runs the edit command. Every binding resolves against the block view model set as the
 * DataContext.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Programming;

namespace Meldero.Desktop.Views;

public partial class ProgrammingView : UserControl
{
    private void OnBlockTapped(object? sender, TappedEventArgs e)
    {
        // Only a Border whose DataContext is a block view model qualifies; taps on anything else
        // are left unhandled.
        if (sender is Border { DataContext: BlockNodeViewModel block } border)
        {
            var vm = DataContext as ProgrammingViewModel;
            // If the view's DataContext is not a ProgrammingViewModel, nothing is selected, yet
            // the tap is still marked handled.
            vm?.SelectBlock(block);
            e.Handled = true;
        }
    }

    private void OnBlockDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control { DataContext: BlockNodeViewModel block })
        {
            // A block with children only toggles expansion here and never opens the editor; a leaf
            // opens it only when CanEdit is true, otherwise the event stays unhandled.
            if (block.Children.Count > 0)
            {
                block.IsExpanded = !block.IsExpanded;
                e.Handled = true;
            }
            else if (block.CanEdit)
            {
                block.EditCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private partial class XamlViewBuilders
    {
        /// <summary>
        /// When no root view can be resolved, root is null: the border gets no tap handlers and
        /// child items get a null ItemTemplate.
        /// </summary>
        public static object BuildRootPanel(IServiceProvider serviceProvider)
        {
            var root = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject
                as ProgrammingView;

            var panel = new StackPanel { Spacing = 8 };

            var block = new Border();
            block.Classes.Add("pblock");
            BindCategoryClasses(block);
            // The "selected" style class is added or removed as IsSelected changes, so selection
            // is shown purely through styling.
            block.BindClass("selected", new Binding("IsSelected"), null);

            if (root != null)
            {
                block.Tapped += root.OnBlockTapped;
                block.DoubleTapped += root.OnBlockDoubleTapped;
            }

            var menu = new ContextMenu();
            menu.Items.Add(CreateMenuItem("programming.main.blockMenu.edit", "EditCommand", "CanEdit", serviceProvider));
            menu.Items.Add(CreateMenuItem("programming.main.blockMenu.moveUp", "MoveUpCommand", "CanMoveUp", serviceProvider));
            menu.Items.Add(CreateMenuItem("programming.main.blockMenu.moveDown", "MoveDownCommand", "CanMoveDown", serviceProvider));
            menu.Items.Add(new Separator());
            // Cut and copy are enabled by CanDelete, the same flag as delete.
            menu.Items.Add(CreateMenuItem("programming.main.blockMenu.cut", "CutCommand", "CanDelete", serviceProvider));
            menu.Items.Add(CreateMenuItem("programming.main.blockMenu.copy", "CopyCommand", "CanDelete", serviceProvider));
            // No enabled path is given, so IsEnabled stays unbound for paste and its state comes
            // only from the command.
            menu.Items.Add(CreateMenuItem("programming.main.blockMenu.paste", "PasteCommand", null, serviceProvider));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("programming.main.blockMenu.delete", "DeleteCommand", "CanDelete", serviceProvider));
            block.ContextMenu = menu;

            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

            var category = new TextBlock();
            category.Classes.Add("pblock-cat");
            BindCategoryClasses(category);
            category.Bind(TextBlock.TextProperty, new Binding("Tag"));
            // The tag chip is hidden when Tag is null or empty; the label box below follows the
            // same rule for Label.
            category.Bind(Visual.IsVisibleProperty, new Binding("Tag") { Converter = StringConverters.IsNotNullOrEmpty });
            content.Children.Add(category);

            var code = new Border();
            code.Classes.Add("pblock-code");
            code.Bind(Visual.IsVisibleProperty, new Binding("Label") { Converter = StringConverters.IsNotNullOrEmpty });
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            code.Child = label;
            content.Children.Add(code);

            block.Child = content;
            panel.Children.Add(block);

            var nest = new Border();
            nest.Classes.Add("pblock-nest");
            nest.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));

            var children = new ItemsControl();
            children.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
            // Children reuse the same template that renders this block, so nesting can go to any
            // depth through this builder.
            children.ItemTemplate = root?.Resources["BlockTemplate"] as IDataTemplate;
            children.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildNestedBlockStack(serviceProvider));
            nest.Child = children;
            panel.Children.Add(nest);

            return panel;
        }

        /// <summary>
        /// Each flag toggles its own class independently, so a block whose view model sets several
        /// flags gets several category classes.
        /// </summary>
        private static void BindCategoryClasses(StyledElement element)
        {
            element.BindClass("control", new Binding("IsControl"), null);
            element.BindClass("math", new Binding("IsMath"), null);
            element.BindClass("vars", new Binding("IsVariables"), null);
            element.BindClass("io", new Binding("IsIo"), null);
            element.BindClass("logic", new Binding("IsLogic"), null);
            element.BindClass("custom", new Binding("IsCustom"), null);
        }

        private static MenuItem CreateMenuItem(string headerKey, string commandPath, string? enabledPath,
            IServiceProvider serviceProvider)
        {
            var item = new MenuItem();

            // When the localisation extension yields a binding, the header is bound to it; any
            // other result is assigned once as a fixed header.
            var header = new LocExtension(headerKey).ProvideValue(serviceProvider);
            if (header is BindingBase headerBinding)
                item.Bind(MenuItem.HeaderProperty, headerBinding);
            else
                item.Header = header;

            item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
            // With a null enabledPath, IsEnabled is left unbound.
            if (enabledPath != null)
                item.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));

            return item;
        }
    }
}
