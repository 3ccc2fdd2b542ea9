/*
 * Builds, in code, a verdict banner bound to a data context exposing IsGood, IsWarn, IsInfo,
 * Title, Detail and HasDetail. The Border gets one style class per flag, and a horizontal row
 * places three flag-driven icons beside a title and an optional wrapped detail line. Fonts and
 * brushes come from resource observables, so they update when the resources change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.School;

public partial class SchoolEquationView : UserControl
{
    private partial class EquationViewBuilders
    {
        public static object BuildEquationVerdictView(IServiceProvider serviceProvider)
        {
            var verdict = new Border();
            verdict.Classes.Add("eq-verdict");
            // BindClass adds or removes the class as the bound flag changes, so styles keyed on
            // eq-verdict plus good, warn or info can restyle the banner; null means no converter.
            verdict.BindClass("good", new Binding("IsGood"), null);
            verdict.BindClass("warn", new Binding("IsWarn"), null);
            verdict.BindClass("info", new Binding("IsInfo"), null);

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 11d
            };
            verdict.Child = row;

            // All three icons stay in the tree left of the text stack; each one's own flag decides
            // whether it is visible.
            row.Children.Add(CreateVerdictIcon("IsGood", "brush.accent", "M4 12 l5 5 L20 5"));
            row.Children.Add(CreateVerdictIcon("IsWarn", "brush.semantic.negative", "M12 3 L22 20 H2 Z M12 9 V14 M12 17 h0.01"));
            row.Children.Add(CreateVerdictIcon("IsInfo", "brush.semantic.negative", "M12 3 a9 9 0 1 0 0.01 0 M12 8 V13 M12 16 h0.01"));

            var texts = new StackPanel
            {
                Spacing = 3d
            };
            row.Children.Add(texts);

            var title = new TextBlock();
            texts.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.FontFamilyProperty, title.GetResourceObservable("font.ui"));
            title.FontSize = 14d;
            title.FontWeight = FontWeight.Bold;
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("brush.ink"));

            var detail = new TextBlock();
            texts.Children.Add(detail);
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            // When HasDetail is false the detail line is hidden and takes no space.
            detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
            detail.Bind(TextBlock.FontFamilyProperty, detail.GetResourceObservable("font.ui"));
            detail.FontSize = 11.5;
            detail.TextWrapping = TextWrapping.Wrap;
            detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("brush.ink.dim"));

            return verdict;
        }

        public static object BuildDataTemplate(IServiceProvider serviceProvider)
        {
            // Each templated item triggers a call to Build_10, whose result is cast to Control; a
            // non-Control result would throw InvalidCastException.
            return new FuncDataTemplate<object>((_, _) => (Control)Build_10(serviceProvider));
        }

        private static Path CreateVerdictIcon(string visibilityPath, string strokeKey, string geometry)
        {
            // Uniform stretch scales the path data into the 18 by 18 box while keeping its aspect
            // ratio.
            var icon = new Path
            {
                Width = 18d,
                Height = 18d,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.8,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round
            };
            icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            icon.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, icon.GetResourceObservable(strokeKey));
            // Geometry.Parse reads SVG-style path syntax; a malformed string throws when the view
            // is built.
            icon.Data = Geometry.Parse(geometry);
            // Top alignment keeps the icon level with the title instead of centring it when the
            // detail wraps onto several lines.
            icon.VerticalAlignment = VerticalAlignment.Top;
            return icon;
        }
    }
}
