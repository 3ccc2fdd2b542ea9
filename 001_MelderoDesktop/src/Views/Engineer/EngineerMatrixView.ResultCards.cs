/*
 * Builds one result card's control tree in code: a Border holding a vertical stack of label,
 * scalar text, a MatrixPresenter and a row of two adopt buttons. Each piece binds by path to the
 * card's data context, so one tree serves any result item. The scalar and matrix parts are shown
 * or hidden by the IsScalar and IsMatrix flags. The buttons reach past the item to a command on
 * the enclosing ItemsControl's data context and pass the item itself as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Meldero.Desktop.Controls.MathPrimitives;
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.Views.Engineer;

/// <summary>One card per matrix result. The card shows its label over either the scalar
/// value or the bracketed matrix rendering; the newest result is accented. "Use as A" and
/// "Use as B" hand the result to the view model's adopt commands and are shown only for
/// matrix results.</summary>
public partial class EngineerMatrixView : UserControl
{
    private partial class EngineerMatrixViewBuilders
    {
        /// <summary>
        /// Returns the Border typed as object; serviceProvider is used only to resolve the
        /// localised button text.
        /// </summary>
        public static object BuildViewTree(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("card");
            card.Classes.Add("emat-card");
            card.Margin = new Thickness(0, 0, 16, 16);

            var content = new StackPanel();
            card.Child = content;
            content.Spacing = 2;

            var label = new TextBlock();
            content.Children.Add(label);
            label.Classes.Add("emat-card-lbl");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));

            var scalar = new TextBlock();
            content.Children.Add(scalar);
            scalar.Classes.Add("emat-card-val");
            // Adds the "new" style class while IsNewest is true, the text counterpart of the
            // presenter's accent binding below.
            scalar.BindClass("new", new Binding("IsNewest"), null);
            scalar.Bind(TextBlock.TextProperty, new Binding("ScalarValue"));
            scalar.Bind(Visual.IsVisibleProperty, new Binding("IsScalar"));
            scalar.TextWrapping = TextWrapping.Wrap;
            // MaxWidth sets the line length at which the wrapped scalar text breaks.
            scalar.MaxWidth = 420;

            var matrix = new MatrixPresenter();
            content.Children.Add(matrix);
            matrix.Bind(MatrixPresenter.CellsProperty, new Binding("MatrixCells"));
            matrix.Bind(MatrixPresenter.IsAccentProperty, new Binding("IsNewest"));
            matrix.FontSize = 20;
            matrix.Margin = new Thickness(0, 8, 0, 0);
            matrix.Bind(Visual.IsVisibleProperty, new Binding("IsMatrix"));

            var actions = new StackPanel();
            content.Children.Add(actions);
            actions.Orientation = Orientation.Horizontal;
            actions.Spacing = 8;
            actions.Margin = new Thickness(0, 10, 0, 0);
            // Shares the presenter's IsMatrix binding, so the adopt buttons appear exactly when
            // the matrix does.
            actions.Bind(Visual.IsVisibleProperty, new Binding("IsMatrix"));

            actions.Children.Add(BuildAdoptButton(serviceProvider, "engineer.matrix.useAsA", "UseAsACommand"));
            actions.Children.Add(BuildAdoptButton(serviceProvider, "engineer.matrix.useAsB", "UseAsBCommand"));

            return card;
        }

        private static Button BuildAdoptButton(IServiceProvider serviceProvider, string textKey, string commandName)
        {
            var button = new Button();
            button.Classes.Add("emat-adopt");

            object text = new LocExtension(textKey).ProvideValue(serviceProvider);
            // The extension can yield either a binding or a ready value; a binding is attached so
            // the content follows its source, anything else is set once.
            if (text is BindingBase textBinding)
                button.Bind(ContentControl.ContentProperty, textBinding);
            else
                button.Content = text;

            // The card's own DataContext is the result item, so the path is resolved on the
            // nearest ItemsControl ancestor, e.g. "DataContext.UseAsACommand".
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A path-less Binding passes the card's DataContext, the result item, as the command
            // parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }
    }
}
