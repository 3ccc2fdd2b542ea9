/*
 * Builds in code the control trees for two rows of the probability simulation view: an editable
 * bag item row and a row of the results table. Each tree gets its data through reflection
 * bindings, which look up property and command names on the row's DataContext at runtime. Those
 * names are not checked at compile time, so they must match the item view model. Theme brushes and
 * fonts come from resource observables, which follow resource changes once the control sits in a
 * tree that holds those keys.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Meldero.Desktop.ViewModels.School.ProbabilitySimulation;

namespace Meldero.Desktop.Views.School;

public partial class SchoolProbabilitySimulationView : UserControl
{
    private partial class ViewBuilders
    {
        /// <summary>
        /// Lays out one bag item as a three-column grid: a fixed 16 pixel swatch column, a star
        /// column holding the name box, and an Auto column sized to the count stepper.
        /// </summary>
        public static object BuildSimulationLayout(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("16,*,Auto"),
                Margin = new Thickness(0, 0, 0, 7)
            };

            var swatch = new Border
            {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center
            };
            swatch.Bind(Border.BackgroundProperty, new ReflectionBinding("Swatch"));
            grid.Children.Add(swatch);

            // With no border, zero padding and a zero-alpha background, the name box reads as
            // plain text, while the two-way binding still writes each edit back to Name.
            var nameBox = new TextBox
            {
                Width = 120,
                Height = 20,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0),
                FontSize = 13,
                Margin = new Thickness(6, 0, 6, 0)
            };
            Grid.SetColumn(nameBox, 1);
            nameBox.Bind(TextBox.TextProperty, new ReflectionBinding("Name") { Mode = BindingMode.TwoWay });
            // Font and foreground come from theme resources rather than fixed values, so they
            // update when those resources change.
            nameBox.Bind(TemplatedControl.FontFamilyProperty, nameBox.GetResourceObservable("font.display"));
            nameBox.Bind(TemplatedControl.ForegroundProperty, nameBox.GetResourceObservable("brush.ink"));
            grid.Children.Add(nameBox);

            // The stepper and its value get their look from the pstep and v style classes rather
            // than from properties set here.
            var stepper = new Border();
            Grid.SetColumn(stepper, 2);
            stepper.Classes.Add("pstep");
            var stepperPanel = new StackPanel { Orientation = Orientation.Horizontal };
            stepper.Child = stepperPanel;

            // The buttons invoke the item's own decrement and increment commands, so any limit on
            // Count belongs to those commands, and the text shows Count after each change.
            var decrementButton = new Button { Content = "−" };
            decrementButton.Bind(Button.CommandProperty, new ReflectionBinding("DecrementCountCommand"));
            stepperPanel.Children.Add(decrementButton);

            var countText = new TextBlock();
            countText.Classes.Add("v");
            countText.Bind(TextBlock.TextProperty, new ReflectionBinding("Count"));
            stepperPanel.Children.Add(countText);

            var incrementButton = new Button { Content = "+" };
            incrementButton.Bind(Button.CommandProperty, new ReflectionBinding("IncrementCountCommand"));
            stepperPanel.Children.Add(incrementButton);

            grid.Children.Add(stepper);
            return grid;
        }

        public static object BuildResultRow2(IServiceProvider serviceProvider)
        {
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 7, 16, 7)
            };
            // A bottom-only border of width 1 draws a separator under each row, coloured by the
            // brush.line resource.
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("brush.line"));

            // Five proportional columns split the width by weights 1.3, 1, 1.1, 1.1 and 1, which
            // sum to 5.5. The label column gets about 24 percent, and each numeric column gets
            // between about 18 and 20 percent.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1.3*,*,1.1*,1.1*,*")
            };
            row.Child = grid;

            var labelPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
            var swatch = new Border
            {
                Width = 11,
                Height = 11,
                CornerRadius = new CornerRadius(3),
                VerticalAlignment = VerticalAlignment.Center
            };
            swatch.Bind(Border.BackgroundProperty, new ReflectionBinding("Swatch"));
            labelPanel.Children.Add(swatch);

            var labelText = new TextBlock();
            labelText.Classes.Add("pt-cell");
            labelText.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
            labelPanel.Children.Add(labelText);
            grid.Children.Add(labelPanel);

            // Numeric cells are right-aligned so their values line up down each column.
            var countText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(countText, 1);
            countText.Classes.Add("pt-cell");
            countText.Bind(TextBlock.TextProperty, new ReflectionBinding("CountText"));
            grid.Children.Add(countText);

            var relativeText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(relativeText, 2);
            relativeText.Classes.Add("pt-cell");
            relativeText.Bind(TextBlock.TextProperty, new ReflectionBinding("RelativeFrequencyText"));
            grid.Children.Add(relativeText);

            var theoreticalText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(theoreticalText, 3);
            theoreticalText.Classes.Add("pt-cell");
            theoreticalText.Bind(TextBlock.TextProperty, new ReflectionBinding("TheoreticalText"));
            grid.Children.Add(theoreticalText);

            var deltaText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(deltaText, 4);
            deltaText.Classes.Add("pt-cell");
            deltaText.Bind(TextBlock.TextProperty, new ReflectionBinding("DeltaText"));
            // A binding with no path hands the whole row item to the DeltaForeground converter,
            // which picks the delta's text colour from it.
            deltaText.Bind(TextBlock.ForegroundProperty, new ReflectionBinding { Converter = ProbSimConverters.DeltaForeground });
            grid.Children.Add(deltaText);

            return row;
        }
    }
}
