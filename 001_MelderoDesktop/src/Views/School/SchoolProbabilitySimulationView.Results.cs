/*
 * Builds one outcome row of a probability-simulation results table in code, along with a
 * horizontal panel factory. BuildProbabilityLayout returns a bordered five-column grid whose cells
 * bind by name to the row item's DataContext: label and swatch, count, relative frequency,
 * theoretical value and delta. The relative-frequency column holds two overlapping elements, and
 * which one shows depends on FractionMode, read from the DataContext of the nearest ancestor
 * UserControl. Brushes come from named resources, and two foregrounds come from ProbSimConverters.
 * BuildSpacedStack returns a horizontal StackPanel with 8-pixel spacing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Meldero.Desktop.ViewModels.School.ProbabilitySimulation;
using System;

namespace Meldero.Desktop.Views.School
{
    public partial class SchoolProbabilitySimulationView : UserControl
    {
        private partial class ViewBuilders
        {
            // One outcome row: swatch + label, count, relative frequency
            // (decimal or stacked fraction), theoretical value and delta.
            public static object BuildProbabilityLayout(IServiceProvider serviceProvider)
            {
                var row = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(16, 7, 16, 7),
                };
                // The brush comes from a resource observable, so the row's divider line updates if
                // the "brush.line" resource changes later.
                row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("brush.line"));

                // The star widths add up to 5.5 units. The label column gets 1.3/5.5 (about 24%)
                // of the row, frequency and theoretical get 1.1/5.5 (20%) each, and count and
                // delta get 1/5.5 (about 18%) each.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("1.3*,*,1.1*,1.1*,*"),
                };
                row.Child = grid;

                // Makes a right-aligned text cell in the given column, bound to a property of the
                // row item. The caller must still add it to the grid.
                TextBlock Cell(string path, int column)
                {
                    var cell = new TextBlock();
                    Grid.SetColumn(cell, column);
                    cell.Classes.Add("pt-cell");
                    cell.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
                    cell.HorizontalAlignment = HorizontalAlignment.Right;
                    return cell;
                }

                // The row's own DataContext is the outcome item, so the mode flag is looked up on
                // the enclosing UserControl's DataContext. A new binding is made on each call
                // because one user sets a converter on it.
                ReflectionBinding FractionModeBinding() => new ReflectionBinding("DataContext.FractionMode")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl),
                    },
                };

                // ---- label
                var labelPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 9,
                };
                // No column is set, so the label panel sits in column 0.
                grid.Children.Add(labelPanel);

                var swatch = new Border
                {
                    Width = 11,
                    Height = 11,
                    CornerRadius = new CornerRadius(3),
                };
                swatch.Bind(Border.BackgroundProperty, new ReflectionBinding("Swatch"));
                swatch.VerticalAlignment = VerticalAlignment.Center;
                labelPanel.Children.Add(swatch);

                var label = new TextBlock();
                label.Classes.Add("pt-cell");
                label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
                labelPanel.Children.Add(label);

                // ---- count
                grid.Children.Add(Cell("CountText", 1));

                // ---- relative frequency as decimal
                var relativeFrequency = Cell("RelativeFrequencyText", 2);
                // This is a negated copy of the mode binding. The decimal text shows only when
                // FractionMode is false, while the fraction panel uses the plain binding, so just
                // one of them is visible in column 2.
                var notFractionMode = FractionModeBinding();
                notFractionMode.Converter = BoolConverters.Not;
                relativeFrequency.Bind(Visual.IsVisibleProperty, notFractionMode);
                grid.Children.Add(relativeFrequency);

                // ---- relative frequency as stacked fraction
                var fraction = new StackPanel();
                Grid.SetColumn(fraction, 2);
                fraction.Classes.Add("mfrac");
                fraction.Classes.Add("pfs");
                fraction.HorizontalAlignment = HorizontalAlignment.Right;
                fraction.VerticalAlignment = VerticalAlignment.Center;
                fraction.Spacing = 0;
                fraction.Bind(Visual.IsVisibleProperty, FractionModeBinding());
                grid.Children.Add(fraction);

                var numerator = new TextBlock();
                numerator.Classes.Add("num");
                numerator.Bind(TextBlock.TextProperty, new ReflectionBinding("FractionNumerator"));
                numerator.HorizontalAlignment = HorizontalAlignment.Center;
                fraction.Children.Add(numerator);

                // A border with only a top edge draws the fraction bar. The denominator is placed
                // inside it, so the line sits between numerator and denominator, with 1 pixel of
                // padding below it.
                var fractionBar = new Border
                {
                    BorderThickness = new Thickness(0, 1, 0, 0),
                };
                fractionBar.Bind(Border.BorderBrushProperty, fractionBar.GetResourceObservable("brush.ink.dim"));
                fractionBar.Padding = new Thickness(0, 1, 0, 0);
                fractionBar.HorizontalAlignment = HorizontalAlignment.Stretch;
                fraction.Children.Add(fractionBar);

                var denominator = new TextBlock();
                denominator.Classes.Add("den");
                denominator.Bind(TextBlock.TextProperty, new ReflectionBinding("FractionDenominator"));
                denominator.HorizontalAlignment = HorizontalAlignment.Center;
                fractionBar.Child = denominator;

                // ---- theoretical
                var theoretical = Cell("TheoreticalText", 3);
                // The theoretical value's colour is chosen from the item's IsSimOnly flag by the
                // converter.
                theoretical.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("IsSimOnly")
                {
                    Converter = ProbSimConverters.SimOnlyForeground,
                });
                grid.Children.Add(theoretical);

                // ---- delta
                var delta = Cell("DeltaText", 4);
                // This binding has no path, so the converter receives the whole row item rather
                // than one property.
                delta.Bind(TextBlock.ForegroundProperty, new ReflectionBinding
                {
                    Converter = ProbSimConverters.DeltaForeground,
                });
                grid.Children.Add(delta);

                return row;
            }

            public static object BuildSpacedStack(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // Both values are set at Template priority, so a local value set on the panel
                // still overrides them.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
                return panel;
            }
        }
    }
}
