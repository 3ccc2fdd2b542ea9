/*
 * Builds in code the visual tree of one CAS notebook cell and binds every part to the cell's view
 * model through the DataContext. BuildViewTree takes the hosting EngineerCasView from the XAML
 * service provider so cell presses and input double-taps go to that view's handlers. Commands are
 * resolved on the nearest UserControl ancestor's DataContext, and each command receives the cell's
 * own DataContext as its parameter. The helpers create the repeated pieces: tool buttons, copy
 * buttons and corner tags. Localised text and theme resources are resolved through the same
 * service provider, so this must run while that provider is available.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Meldero.Desktop.Controls.Display;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Engineer;

namespace Meldero.Desktop.Views.Engineer;

public partial class EngineerCasView : UserControl
{
    private partial class MenuItemBuilders
    {
        /// <summary>
        /// Returns a Border whose only child is an overlay Panel. The body StackPanel goes into the
        /// overlay first, and the corner tags and rerun badge are added after it, so they draw on
        /// top of the body. The provider must expose an IRootObjectProvider whose RootObject is an
        /// EngineerCasView. If it has none, a NullReferenceException is thrown; if the root is
        /// another type, an InvalidCastException is thrown.
        /// </summary>
        public static object BuildViewTree(IServiceProvider serviceProvider)
        {
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider));
            var view = (EngineerCasView)rootProvider.RootObject;

            var cell = new Border();
            cell.Classes.Add("ecell");
            cell.BindClass("on", new Binding("IsActive"), null);
            // Subscribing to both Direct and Bubble lets presses on nested children reach
            // OnCellPressed. handledEventsToo is not set, so a child that marks the press handled
            // keeps it from the cell.
            cell.AddHandler(InputElement.PointerPressedEvent, view.OnCellPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var overlay = new Panel();
            cell.Child = overlay;

            var body = new StackPanel { Spacing = 12 };
            overlay.Children.Add(body);

            // Input row: operation tag, parameter chips, formula, cell tools.
            var inputRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            body.Children.Add(inputRow);

            var operationTag = new Border();
            operationTag.Classes.Add("eop");
            Grid.SetColumn(operationTag, 0);
            var operationText = new TextBlock();
            operationText.Bind(TextBlock.TextProperty, new Binding("OperationTag"));
            operationTag.Child = operationText;
            inputRow.Children.Add(operationTag);

            // The items panel and each chip are built by the sibling builders with the same
            // provider. The data template ignores its arguments, so each chip gets its data only
            // through the DataContext the ItemsControl assigns. The template matches only
            // CasParameterChipViewModel items.
            var chips = new ItemsControl
            {
                VerticalAlignment = VerticalAlignment.Center,
                ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildSpacedRow(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<CasParameterChipViewModel>((_, _) => (Control)BuildCasActionCard(serviceProvider))
            };
            Grid.SetColumn(chips, 1);
            chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("ParameterChips"));
            inputRow.Children.Add(chips);

            // The transparent background makes the empty space in the stretching column
            // hit-testable. Without it, double-taps beside the rendered formula would not reach
            // OnCellInputDoubleTapped.
            var inputArea = new Panel
            {
                Margin = new Thickness(12, 0, 0, 0),
                Background = Brushes.Transparent
            };
            Grid.SetColumn(inputArea, 2);
            inputArea.AddHandler(InputElement.DoubleTappedEvent, view.OnCellInputDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            inputRow.Children.Add(inputArea);

            var inputPresenter = new TextbookNodePresenter
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 21
            };
            // Because one binding is negated, IsEditing shows exactly one of the read-only
            // presenter or the editable frame below, never both.
            inputPresenter.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            inputPresenter.Bind(TextbookNodePresenter.NodesProperty, new Binding("InputNodes"));
            inputArea.Children.Add(inputPresenter);

            var editFrame = new Border { HorizontalAlignment = HorizontalAlignment.Left };
            editFrame.Classes.Add("eca-editin");
            editFrame.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
            var editPresenter = new TextbookNodePresenter
            {
                Editable = true,
                FontSize = 19,
                VerticalAlignment = VerticalAlignment.Center
            };
            editPresenter.Bind(TextbookNodePresenter.NodesProperty, new Binding("EditNodes"));
            editFrame.Child = editPresenter;
            inputArea.Children.Add(editFrame);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            actions.Classes.Add("ecell-acts");
            Grid.SetColumn(actions, 3);
            // Each tool button calls the notebook-level command of that name with this cell as
            // parameter. The icon box is 12 or 13 wide and always 13 high, and Stretch.Uniform
            // scales the path to fit that box without distorting it.
            actions.Children.Add(CreateToolButton(serviceProvider, "engineer.cas.tool.edit", "StartEditCommand", 13, "M4,20 L8,19 L19,8 L16,5 L5,16 Z"));
            actions.Children.Add(CreateToolButton(serviceProvider, "engineer.cas.tool.moveUp", "MoveCellUpCommand", 12, "M12,19 V5 M6,11 L12,5 L18,11"));
            actions.Children.Add(CreateToolButton(serviceProvider, "engineer.cas.tool.moveDown", "MoveCellDownCommand", 12, "M12,5 V19 M6,13 L12,19 L18,13"));
            actions.Children.Add(CreateToolButton(serviceProvider, "engineer.cas.tool.duplicate", "DuplicateCellCommand", 13, "M9,9 H19 V19 H9 Z M5,15 V5 H15"));
            actions.Children.Add(CreateToolButton(serviceProvider, "engineer.cas.tool.delete", "RemoveCellCommand", 13, "M4,7 H20 M9,7 V4 H15 V7 M6,7 L7,20 H17 L18,7 M10,11 V16 M14,11 V16"));
            inputRow.Children.Add(actions);

            // Result row: equals sign, rendered output, copy buttons or stale hint.
            var resultRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The whole result row is hidden unless HasResult is true. The decimal reading and
            // error text sit outside it and have their own flags.
            resultRow.Bind(Visual.IsVisibleProperty, new Binding("HasResult"));
            body.Children.Add(resultRow);

            var equalsSign = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 16, 0),
                Text = "=",
                FontSize = 26
            };
            Grid.SetColumn(equalsSign, 0);
            BindResource(equalsSign, TextBlock.FontFamilyProperty, "font.display", serviceProvider);
            BindResource(equalsSign, TextBlock.ForegroundProperty, "brush.accent", serviceProvider);
            resultRow.Children.Add(equalsSign);

            var outputPresenter = new TextbookNodePresenter
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 28
            };
            Grid.SetColumn(outputPresenter, 1);
            // While editing, the last output stays visible but takes the "stale" class. In the
            // actions column, the copy buttons (bound to !IsEditing) give way to the stale hint
            // (bound to IsEditing).
            outputPresenter.BindClass("stale", new Binding("IsEditing"), null);
            outputPresenter.Bind(TextbookNodePresenter.NodesProperty, new Binding("OutputNodes"));
            resultRow.Children.Add(outputPresenter);

            var resultActions = new Panel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(resultActions, 2);
            resultRow.Children.Add(resultActions);

            var copyButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            copyButtons.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            resultActions.Children.Add(copyButtons);

            // The value copy button also depends on HasCopyableValue. The LaTeX copy button shows
            // whenever the copy panel shows.
            var copyValueButton = CreateCopyButton(serviceProvider, "IsValueCopied", "engineer.cas.copyValue.tip", "CopyCellValueCommand", "engineer.cas.copyValue.label");
            copyValueButton.Bind(Visual.IsVisibleProperty, new Binding("HasCopyableValue"));
            copyButtons.Children.Add(copyValueButton);
            copyButtons.Children.Add(CreateCopyButton(serviceProvider, "IsLatexCopied", "engineer.cas.copyLatex.tip", "CopyCellLatexCommand", "engineer.cas.copyLatex.label"));

            var staleTag = new TextBlock();
            staleTag.Classes.Add("eca-stale-tag");
            staleTag.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
            SetLocalised(staleTag, TextBlock.TextProperty, "engineer.cas.staleHint", serviceProvider);
            resultActions.Children.Add(staleTag);

            var decimalReading = new TextBlock { TextWrapping = TextWrapping.Wrap };
            decimalReading.Classes.Add("eca-approx");
            decimalReading.Bind(Visual.IsVisibleProperty, new Binding("HasDecimalReading"));
            decimalReading.Bind(TextBlock.TextProperty, new Binding("DecimalReading"));
            body.Children.Add(decimalReading);

            // The 30-unit left indent lines the error up roughly under the output after the "="
            // column. Font and colour follow theme resources, so they update with the theme.
            var errorText = new TextBlock
            {
                Margin = new Thickness(30, 0, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold
            };
            errorText.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
            errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
            BindResource(errorText, TextBlock.FontFamilyProperty, "font.ui", serviceProvider);
            BindResource(errorText, TextBlock.ForegroundProperty, "brush.neg", serviceProvider);
            body.Children.Add(errorText);

            // Status tags overlaid on the cell's corners.
            overlay.Children.Add(CreateCornerTag(serviceProvider, "engineer.cas.tagActive", "ShowActiveTag"));
            overlay.Children.Add(CreateCornerTag(serviceProvider, "engineer.cas.tagEditing", "ShowEditingTag"));

            // The badge is anchored bottom-right, and the -2 bottom margin lets it sit slightly
            // over the cell's lower edge. It is visible only while IsJustReran is true.
            var reranBadge = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, -2)
            };
            reranBadge.Classes.Add("eca-reran");
            reranBadge.Bind(Visual.IsVisibleProperty, new Binding("IsJustReran"));
            var reranText = new TextBlock();
            SetLocalised(reranText, TextBlock.TextProperty, "engineer.cas.reran", serviceProvider);
            reranBadge.Child = reranText;
            overlay.Children.Add(reranBadge);

            return cell;
        }

        /// <summary>
        /// The empty Binding used as CommandParameter is the button's own DataContext, which is the
        /// cell view model. That lets one notebook command act on whichever cell's button was
        /// clicked.
        /// </summary>
        private static Button CreateToolButton(IServiceProvider serviceProvider, string tipKey, string commandName, double iconWidth, string iconData)
        {
            var button = new Button();
            button.Classes.Add("eca-tool");
            SetLocalised(button, ToolTip.TipProperty, tipKey, serviceProvider);
            button.Bind(Button.CommandProperty, NotebookCommand(commandName));
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Content = new Path
            {
                Width = iconWidth,
                Height = 13,
                Stretch = Stretch.Uniform,
                Data = Geometry.Parse(iconData)
            };
            return button;
        }

        /// <summary>
        /// copiedFlag names a boolean on the cell view model and drives three bindings. For
        /// "IsLatexCopied", the button takes the "ok" class and the "copied" text shows, while the
        /// label is bound to "!IsLatexCopied" and so is hidden. When the flag turns false, the
        /// label returns.
        /// </summary>
        private static Button CreateCopyButton(IServiceProvider serviceProvider, string copiedFlag, string tipKey, string commandName, string labelKey)
        {
            var button = new Button();
            button.Classes.Add("latex-btn");
            button.BindClass("ok", new Binding(copiedFlag), null);
            SetLocalised(button, ToolTip.TipProperty, tipKey, serviceProvider);
            button.Bind(Button.CommandProperty, NotebookCommand(commandName));
            button.Bind(Button.CommandParameterProperty, new Binding());

            var face = new Panel();
            var label = new TextBlock();
            SetLocalised(label, TextBlock.TextProperty, labelKey, serviceProvider);
            label.Bind(Visual.IsVisibleProperty, new Binding("!" + copiedFlag));
            face.Children.Add(label);

            var copied = new TextBlock();
            SetLocalised(copied, TextBlock.TextProperty, "engineer.cas.copied", serviceProvider);
            copied.Bind(Visual.IsVisibleProperty, new Binding(copiedFlag));
            face.Children.Add(copied);

            button.Content = face;
            return button;
        }

        private static TextBlock CreateCornerTag(IServiceProvider serviceProvider, string textKey, string visibleFlag)
        {
            var tag = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -8, 0, 0)
            };
            tag.Classes.Add("eca-activetag");
            SetLocalised(tag, TextBlock.TextProperty, textKey, serviceProvider);
            tag.Bind(Visual.IsVisibleProperty, new Binding(visibleFlag));
            return tag;
        }

        /// <summary>
        /// FindAncestor with AncestorType UserControl walks up to the nearest UserControl. The path
        /// "DataContext.RemoveCellCommand" then reads the command from that control's view model.
        /// If a closer UserControl wraps the cell, the lookup resolves there instead.
        /// </summary>
        private static Binding NotebookCommand(string commandName)
        {
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            };
        }

        /// <summary>
        /// LocExtension may yield either a binding or a plain value. A binding is attached so the
        /// text follows later changes. Any other value is set once as a local value and does not
        /// update afterwards.
        /// </summary>
        private static void SetLocalised(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            object value = new LocExtension(key).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }

        /// <summary>
        /// The dynamic resource resolves by key against the target's resource scope and re-applies
        /// when that resource changes. Static values could not follow theme switches this way.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey, IServiceProvider serviceProvider)
        {
            target.Bind(property, new DynamicResourceExtension(resourceKey).ProvideValue(serviceProvider));
        }
    }
}
