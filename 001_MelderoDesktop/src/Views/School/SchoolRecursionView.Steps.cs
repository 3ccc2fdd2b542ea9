/*
 * Builds, in code rather than XAML, the item templates for a recursion walkthrough. Each template
 * wraps a builder in a FuncDataTemplate, so every item gets its own control tree.
 * BuildRecursionContent makes a rounded card holding a horizontal row: a numbered badge beside a
 * body with a title and an expression line. Text, visibility and opacity use name-based
 * ReflectionBindings against the item's DataContext. Brushes and fonts come from resource
 * observables, so they follow resource changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.ViewModels.School.Recursion;

namespace Meldero.Desktop.Views.School;

public partial class SchoolRecursionView : UserControl
{
    private partial class RecursionViewClosure
    {
        /// <summary>
        /// The delegate ignores both of its arguments and builds a fresh card on each call. The
        /// host sets the card's DataContext to the item, and the ReflectionBindings resolve against
        /// it.
        /// </summary>
        public static object BuildRecursionTemplate(IServiceProvider serviceProvider)
            => new FuncDataTemplate<object>((_, _) => (Control)BuildRecursionContent(serviceProvider));

        public static object BuildRecursionContent(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(15, 12, 15, 12),
                Margin = new Thickness(0, 0, 0, 9)
            };
            // GetResourceObservable looks the key up from the card's place in the tree. The value
            // arrives once the card is attached and updates when the resource changes.
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("brush.screen"));
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("brush.line"));
            // Pending is mapped to a number through RecursionConverters.PendingOpacity rather than
            // bound directly.
            card.Bind(Visual.OpacityProperty, new ReflectionBinding("Pending")
            {
                Converter = RecursionConverters.PendingOpacity
            });

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12
            };
            card.Child = row;

            var numberBadge = new Border
            {
                VerticalAlignment = VerticalAlignment.Top
            };
            // The badge gets its size and colours only from the eq-step-num style class.
            numberBadge.Classes.Add("eq-step-num");
            row.Children.Add(numberBadge);

            var numberText = new TextBlock();
            numberText.Bind(TextBlock.TextProperty, new ReflectionBinding("Index"));
            numberBadge.Child = numberText;

            var body = new StackPanel
            {
                Spacing = 6
            };
            row.Children.Add(body);

            var title = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
            title.Bind(TextBlock.FontFamilyProperty, title.GetResourceObservable("font.ui"));
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("brush.ink.dim"));
            body.Children.Add(title);

            var expression = new TextBlock
            {
                FontSize = 17,
                TextWrapping = TextWrapping.Wrap
            };
            expression.Bind(TextBlock.TextProperty, new ReflectionBinding("Expression"));
            // HasExpression controls only visibility; the Expression text stays bound either way.
            expression.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasExpression"));
            expression.Bind(TextBlock.FontFamilyProperty, expression.GetResourceObservable("font.display"));
            expression.Bind(TextBlock.ForegroundProperty, expression.GetResourceObservable("brush.ink"));
            body.Children.Add(expression);

            return card;
        }

        /// <summary>
        /// Same pattern as BuildRecursionTemplate, but each item gets the panel from
        /// BuildVerdictPanel.
        /// </summary>
        public static object BuildStepTemplate(IServiceProvider serviceProvider)
            => new FuncDataTemplate<object>((_, _) => (Control)BuildVerdictPanel(serviceProvider));
    }
}
