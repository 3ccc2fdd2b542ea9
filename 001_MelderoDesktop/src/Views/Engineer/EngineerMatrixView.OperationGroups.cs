/*
 * Builds the Avalonia controls for the engineer matrix view in code. It makes a cell text box
 * bound both ways to the cell text, horizontal wrap panels for rows, and operation buttons. Each
 * button shows its operation's label, enabled state and unavailable-note tooltip, and runs a
 * command on the matrix view model. The public numbered builders ignore their service provider and
 * call shared private factories, so each call returns a new control. Every single-property binding
 * comes from CreateInpcBinding.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Meldero.Desktop.ViewModels.Engineer;
using CompiledAvaloniaXaml;

namespace Meldero.Desktop.Views.Engineer;

public partial class EngineerMatrixView : UserControl
{
    private partial class EngineerMatrixViewBuilders
    {
        public static object BuildCellTextBox(IServiceProvider serviceProvider)
        {
            var textBox = new TextBox();
            textBox.Classes.Add("mcell");
            textBox.Margin = new Thickness(4);

            var textBinding = CreateInpcBinding(XamlIlHelpers.MatrixCellTextInfo());
            // Two-way with a PropertyChanged trigger writes each keystroke back to the cell's text
            // property, not only when the box loses focus.
            textBinding.Mode = BindingMode.TwoWay;
            textBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            textBox.Bind(TextBox.TextProperty, textBinding);

            return textBox;
        }

        /// <summary>
        /// The numbered row-panel and button builders are identical. Each returns a new control
        /// from the shared factory, so no two template instances share one.
        /// </summary>
        public static object BuildRowPanelOne(IServiceProvider serviceProvider)
        {
            return CreateRowPanel();
        }

        public static object BuildTopButtonOne(IServiceProvider serviceProvider)
        {
            return CreateTopButton();
        }

        public static object BuildRowPanelTwo(IServiceProvider serviceProvider)
        {
            return CreateRowPanel();
        }

        public static object BuildTopButtonTwo(IServiceProvider serviceProvider)
        {
            return CreateTopButton();
        }

        public static object BuildRowPanelThree(IServiceProvider serviceProvider)
        {
            return CreateRowPanel();
        }

        public static object BuildTopButtonThree(IServiceProvider serviceProvider)
        {
            return CreateTopButton();
        }

        public static object BuildRowPanelFour(IServiceProvider serviceProvider)
        {
            return CreateRowPanel();
        }

        private static WrapPanel CreateRowPanel()
        {
            var panel = new WrapPanel();
            // Set at template priority, so a local value on the panel can still override the
            // horizontal orientation.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        private static Button CreateTopButton()
        {
            var button = new Button();
            button.Classes.Add("ematop");
            button.Margin = new Thickness(0, 0, 8, 8);

            // Content, IsEnabled and the tooltip each read one property of the operation item in
            // the button's data context.
            button.Bind(ContentControl.ContentProperty, CreateInpcBinding(XamlIlHelpers.MatrixOperationLabelInfo()));
            button.Bind(InputElement.IsEnabledProperty, CreateInpcBinding(XamlIlHelpers.MatrixOperationIsEnabledInfo()));
            button.Bind(ToolTip.TipProperty, CreateInpcBinding(XamlIlHelpers.MatrixOperationUnavailableNoteInfo()));

            // The command lives on the view model, not the item. The path climbs to the nearest
            // ItemsControl ancestor, reads its DataContext, casts it to EngineerMatrixViewModel
            // and takes its run-operation command.
            var commandPath = new CompiledBindingPathBuilder()
                .Ancestor(typeof(ItemsControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<EngineerMatrixViewModel>()
                .Property(XamlIlHelpers.EngineerMatrixRunOperationCommandInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            button.Bind(Button.CommandProperty, new CompiledBindingExtension(commandPath));

            // An empty path binds to the data context itself, so the command receives the whole
            // operation item.
            button.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());

            return button;
        }

        /// <summary>
        /// Builds a one-step path with an INotifyPropertyChanged accessor, so the target refreshes
        /// when the source raises PropertyChanged.
        /// </summary>
        private static CompiledBindingExtension CreateInpcBinding(IPropertyInfo property)
        {
            var path = new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            return new CompiledBindingExtension(path);
        }
    }
}
