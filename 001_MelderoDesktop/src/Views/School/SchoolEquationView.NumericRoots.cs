/*
 * Builds, in code, the card that shows one numeric root of an equation: an ordinal pill on the
 * left, the root value in the middle and the residual with its iteration count on the right. Each
 * value is bound by property name to whatever object becomes the card's DataContext. The
 * constructor re-runs those bindings whenever the UI culture changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.School;
using System;

namespace Meldero.Desktop.Views.School;

public partial class SchoolEquationView : UserControl
{
    public SchoolEquationView()
    {
        InitializeComponent();
        // Posting keeps the assignment on the UI thread whatever thread raises the event. Clearing
        // and restoring DataContext makes every binding below read its source again.
        Loc.CultureChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            var context = DataContext;
            DataContext = null;
            DataContext = context;
        });
    }

    private partial class EquationViewBuilders
    {
        /// <summary>
        /// A new tree is built on every call and returned as the outer Border. The serviceProvider
        /// is used only to resolve the localized iterations label. Reflection bindings resolve
        /// their names against the DataContext at run time, so the bound object needs Ordinal, X,
        /// Residual and Iterations properties; a wrong name fails only at run time.
        /// </summary>
        public static object BuildViewTree(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(16, 13, 16, 13),
                Margin = new Thickness(0, 0, 0, 9)
            };
            BindResource(card, Border.BackgroundProperty, "brush.screen");
            BindResource(card, Border.BorderBrushProperty, "brush.line");

            // Auto, star, Auto: the pill and the stats keep their natural width, and the root
            // value in the star column takes whatever width is left between them.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            card.Child = grid;

            // Ordinal pill
            var pill = new Border();
            grid.Children.Add(pill);
            pill.Classes.Add("eq-pill");
            pill.VerticalAlignment = VerticalAlignment.Center;
            var ordinalText = new TextBlock();
            pill.Child = ordinalText;
            ordinalText.Bind(TextBlock.TextProperty, new ReflectionBinding("Ordinal"));

            // Root value
            var rootText = new TextBlock();
            grid.Children.Add(rootText);
            // Column 1 is the star column, so a long root value grows into the free space instead
            // of pushing the stats off the card.
            Grid.SetColumn(rootText, 1);
            rootText.Bind(TextBlock.TextProperty, new ReflectionBinding("X"));
            rootText.Margin = new Thickness(12, 0, 0, 0);
            rootText.VerticalAlignment = VerticalAlignment.Center;
            BindResource(rootText, TextBlock.FontFamilyProperty, "font.display");
            rootText.FontSize = 20;
            rootText.FontWeight = FontWeight.SemiBold;
            BindResource(rootText, TextBlock.ForegroundProperty, "brush.accent");

            // Residual and iteration count
            var stats = new StackPanel();
            grid.Children.Add(stats);
            Grid.SetColumn(stats, 2);
            stats.Spacing = 2;
            stats.HorizontalAlignment = HorizontalAlignment.Right;

            var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            stats.Children.Add(headerRow);

            // This header is a fixed literal, unlike the iterations header beside it, which is
            // localized.
            var residualHeader = new TextBlock { Text = "f(x*)" };
            headerRow.Children.Add(residualHeader);
            StyleMono(residualHeader, 9.5, "brush.ink.dim");

            var itersHeader = new TextBlock();
            headerRow.Children.Add(itersHeader);
            // ProvideValue can hand back a binding or a plain value, so both are handled. A
            // binding stays live, while a plain value is copied once; a null result leaves the
            // header text null.
            var itersLabel = new LocExtension("school.equation.numeric.itersLabel").ProvideValue(serviceProvider);
            if (itersLabel is BindingBase itersBinding)
                itersHeader.Bind(TextBlock.TextProperty, itersBinding);
            else
                itersHeader.Text = itersLabel?.ToString();
            StyleMono(itersHeader, 9.5, "brush.ink.dim");

            var valueRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
            stats.Children.Add(valueRow);

            var residualText = new TextBlock();
            valueRow.Children.Add(residualText);
            // Residual and Iterations sit in a separate row under their headers, so each pairs
            // with its header only by order within its row.
            residualText.Bind(TextBlock.TextProperty, new ReflectionBinding("Residual"));
            StyleMono(residualText, 11.5, "brush.ink");

            var iterationsText = new TextBlock();
            valueRow.Children.Add(iterationsText);
            iterationsText.Bind(TextBlock.TextProperty, new ReflectionBinding("Iterations"));
            StyleMono(iterationsText, 11.5, "brush.ink");

            return card;
        }

        /// <summary>
        /// Shared by the four stat texts: the headers use size 9.5 with the dim brush, and the
        /// values use 11.5 with the ink brush.
        /// </summary>
        private static void StyleMono(TextBlock text, double fontSize, string brushKey)
        {
            BindResource(text, TextBlock.FontFamilyProperty, "font.mono");
            text.FontSize = fontSize;
            BindResource(text, TextBlock.ForegroundProperty, brushKey);
        }
    }
}
