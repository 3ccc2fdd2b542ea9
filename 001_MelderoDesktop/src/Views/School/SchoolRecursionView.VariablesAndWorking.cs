/*
 * Builds Avalonia control trees in code rather than markup: a row with a name, an optional
 * subtitle and a value, plus a smaller label/value row that is wrapped as a data template for item
 * lists. Each text binds by reflection to a property name on the inherited DataContext. Fonts and
 * brushes come from resource observables, so they update when those resources change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Meldero.Desktop.Views.School;

public partial class SchoolRecursionView : UserControl
{
    public SchoolRecursionView() { InitializeComponent(); }

    private partial class RecursionViewClosure
    {
        /// <summary>
        /// The header sits in the star column and the value sits in the auto column, so the value
        /// keeps its natural width at the right edge.
        /// </summary>
        public static object BuildRootView(IServiceProvider serviceProvider)
        {
            // The star column takes whatever width is left after the auto column. For example, a
            // 200px row with a 40px value gives the header 160px.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                },
                Margin = new Thickness(0, 5, 0, 5)
            };

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7
            };
            // No column is set here, so the header goes in column 0 by default.
            grid.Children.Add(header);

            var nameText = new TextBlock { FontSize = 14 };
            header.Children.Add(nameText);
            // "Name" is looked up by reflection at runtime, so a misspelled property name is not
            // caught at build time.
            nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            nameText.Bind(TextBlock.FontFamilyProperty, nameText.GetResourceObservable("font.display"));
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("brush.ink"));

            var subText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 10
            };
            header.Children.Add(subText);
            subText.Bind(TextBlock.TextProperty, new ReflectionBinding("Sub"));
            // HasSub controls whether the subtitle is shown, independently of Sub's text.
            subText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasSub"));
            subText.Bind(TextBlock.FontFamilyProperty, subText.GetResourceObservable("font.mono"));
            subText.Bind(TextBlock.ForegroundProperty, subText.GetResourceObservable("brush.ink.dim"));

            var valueText = new TextBlock();
            grid.Children.Add(valueText);
            Grid.SetColumn(valueText, 1);
            valueText.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
            valueText.Classes.Add("eq-var-val");
            // The "accent" and "neg" classes are added or removed as Accent and Negative change.
            // Styles can then target them together with "eq-var-val".
            valueText.BindClass("accent", new ReflectionBinding("Accent"), null);
            valueText.BindClass("neg", new ReflectionBinding("Negative"), null);

            return grid;
        }

        public static object BuildItemTemplate(IServiceProvider serviceProvider)
        {
            // A new grid is built for each item. The lambda ignores its arguments, and the grid's
            // bindings reach the item through the DataContext it inherits.
            return new FuncDataTemplate<object>((_, _) => (Control)BuildItemContent(serviceProvider));
        }

        public static object BuildItemContent(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                },
                Margin = new Thickness(0, 3, 0, 3)
            };

            var labelText = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            grid.Children.Add(labelText);
            labelText.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
            labelText.Bind(TextBlock.FontFamilyProperty, labelText.GetResourceObservable("font.mono"));
            labelText.Bind(TextBlock.ForegroundProperty, labelText.GetResourceObservable("brush.ink.dim"));

            var valueText = new TextBlock
            {
                Margin = new Thickness(8, 0, 0, 0),
                FontSize = 11
            };
            grid.Children.Add(valueText);
            Grid.SetColumn(valueText, 1);
            valueText.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
            valueText.Bind(TextBlock.FontFamilyProperty, valueText.GetResourceObservable("font.mono"));
            valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("brush.ink.dim"));

            return grid;
        }
    }
}
