/*
 * Builds two pieces of this view's layout in code: a theme for number entry boxes and the grid for
 * one outcome row. Each builder takes the IServiceProvider it is given and passes it to the
 * StaticResource, DynamicResource and Loc extensions it calls, so resources and localised text
 * resolve in the context where the result is used. The row's controls bind by reflection to
 * whatever object is their DataContext. BindResource is the shared step that gives a control a
 * resource that follows later resource changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.Views.School
{
    public partial class SchoolProbabilitySimulationView : UserControl
    {
        // Builders for the deferred parts of this view's layout: the number
        // entry theme and one row of the weighted outcome list (side-colour
        // dot, editable name, weight entry, probability bar, probability
        // readout). Name and Weight bind two-way; Swatch and Probability are
        // read only.
        private partial class ViewBuilders
        {
            public static object BuildNumericUpDownTheme(IServiceProvider serviceProvider)
            {
                // The default NumericUpDown theme is looked up by type and set as the base, so
                // this theme changes only width, right alignment and font and keeps everything
                // else.
                var theme = new ControlTheme(typeof(NumericUpDown))
                {
                    BasedOn = (ControlTheme)new StaticResourceExtension(typeof(NumericUpDown)).ProvideValue(serviceProvider)
                };
                theme.Setters.Add(new Setter(Layoutable.WidthProperty, 118d));
                theme.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right));
                theme.Setters.Add(new Setter(
                    TemplatedControl.FontFamilyProperty,
                    new DynamicResourceExtension("font.display").ProvideValue(serviceProvider)));
                return theme;
            }

            public static object BuildLayoutGrid(IServiceProvider serviceProvider)
            {
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("12,Auto,Auto,*,Auto"),
                    Margin = new Thickness(0, 0, 0, 7)
                };
                row.Classes.Add("pbrow");

                var swatch = new Border
                {
                    Width = 12,
                    Height = 12,
                    CornerRadius = new CornerRadius(3),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 9, 0)
                };
                // ReflectionBinding looks up "Swatch" on the row's DataContext at runtime, so a
                // renamed property breaks the binding without a compile error; the same holds for
                // Name, Weight and Probability.
                swatch.Bind(Border.BackgroundProperty, new ReflectionBinding("Swatch"));
                row.Children.Add(swatch);

                var nameBox = new TextBox
                {
                    Width = 58,
                    Height = 20,
                    Padding = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    BorderThickness = new Thickness(0),
                    FontSize = 13,
                    Margin = new Thickness(0, 0, 9, 0)
                };
                Grid.SetColumn(nameBox, 1);
                // Two-way, so text typed here writes back to the item's Name.
                nameBox.Bind(TextBox.TextProperty, new ReflectionBinding("Name") { Mode = BindingMode.TwoWay });
                BindResource(nameBox, TemplatedControl.FontFamilyProperty, "font.display", serviceProvider);
                BindResource(nameBox, TemplatedControl.ForegroundProperty, "brush.ink", serviceProvider);
                row.Children.Add(nameBox);

                var weightPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 9, 0)
                };
                Grid.SetColumn(weightPanel, 2);
                weightPanel.Classes.Add("wt");

                var weightLabel = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 11
                };
                var weightText = new LocExtension("school.probsim.weightAbbrev").ProvideValue(serviceProvider);
                // The localisation extension may return a live binding, which keeps the label in
                // step with the language, or a plain value, which is set once; a null value leaves
                // the label with null text.
                if (weightText is BindingBase weightBinding)
                    weightLabel.Bind(TextBlock.TextProperty, weightBinding);
                else
                    weightLabel.Text = weightText?.ToString();
                BindResource(weightLabel, TextBlock.FontFamilyProperty, "font.mono", serviceProvider);
                BindResource(weightLabel, TextBlock.ForegroundProperty, "brush.ink.dim", serviceProvider);
                weightPanel.Children.Add(weightLabel);

                var weightBox = new TextBox
                {
                    Width = 24,
                    Height = 20,
                    Padding = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    BorderThickness = new Thickness(0),
                    FontSize = 11
                };
                // Two-way, so an edit writes back to Weight; conversion of the typed text is left
                // to the binding.
                weightBox.Bind(TextBox.TextProperty, new ReflectionBinding("Weight") { Mode = BindingMode.TwoWay });
                BindResource(weightBox, TemplatedControl.FontFamilyProperty, "font.mono", serviceProvider);
                BindResource(weightBox, TemplatedControl.ForegroundProperty, "brush.ink.dim", serviceProvider);
                weightPanel.Children.Add(weightBox);

                row.Children.Add(weightPanel);

                var probabilityBar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 1,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 9, 0)
                };
                Grid.SetColumn(probabilityBar, 3);
                probabilityBar.Classes.Add("pb-bar");
                probabilityBar.Bind(RangeBase.ValueProperty, new ReflectionBinding("Probability"));
                row.Children.Add(probabilityBar);

                var probabilityText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(probabilityText, 4);
                probabilityText.Classes.Add("pb-prob");
                // Three fixed decimals, for example 0.25 shows as "0.250" and 1 as "1.000".
                probabilityText.Bind(TextBlock.TextProperty, new ReflectionBinding("Probability") { StringFormat = "{0:0.000}" });
                row.Children.Add(probabilityText);

                return row;
            }

            private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
            {
                // The extension returns a binding to the resource key, not its current value, so
                // the target updates whenever that key's resource changes.
                var binding = new DynamicResourceExtension(key).ProvideValue(serviceProvider);
                target.Bind(property, binding);
            }
        }
    }
}
