using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class AuthoringStylesPopulator
    {
        private const uint TransparentWhite = 0x00FFFFFFu;

        public static void BuildKeypadStyles(IServiceProvider serviceProvider, Styles styles)
        {
            // Base tabs
            styles.Add(NewStyle(Of<Border>("bn-base"),
                Resource(Border.BackgroundProperty, "brush.surface"),
                Set(Decorator.PaddingProperty, new Thickness(18, 5, 18, 5))));
            styles.Add(NewStyle(Of<Border>("bn-base", ":pointerover"),
                Resource(Border.BackgroundProperty, "brush.key.hover")));
            styles.Add(NewStyle(Of<Border>("bn-base", "on"),
                Resource(Border.BackgroundProperty, "brush.accent.soft"),
                Resource(Border.BorderBrushProperty, "brush.op.border"),
                Set(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1))));
            styles.Add(NewStyle(Of<TextBlock>("bn-tab-n"),
                Resource(TextBlock.FontFamilyProperty, "font.ui"),
                Set(TextBlock.FontSizeProperty, 12d),
                Set(TextBlock.FontWeightProperty, FontWeight.Bold),
                Resource(TextBlock.ForegroundProperty, "brush.ink")));
            styles.Add(NewStyle(Inside(Of<Border>("bn-base", "on"), typeof(TextBlock), "bn-tab-n"),
                Resource(TextBlock.ForegroundProperty, "brush.accent")));
            styles.Add(NewStyle(Of<TextBlock>("bn-tab-s"),
                Resource(TextBlock.FontFamilyProperty, "font.mono"),
                Set(TextBlock.FontSizeProperty, 9d),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim")));

            // Glyphs
            styles.Add(NewStyle(Of<TextBlock>("bn-glyph"),
                Resource(TextBlock.FontFamilyProperty, "font.display"),
                Set(TextBlock.FontSizeProperty, 20d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Resource(TextBlock.ForegroundProperty, "brush.ink")));
            styles.Add(NewStyle(Inside(Of<Border>("bn-base", "mono"), typeof(TextBlock), "bn-glyph"),
                Resource(TextBlock.FontFamilyProperty, "font.mono"),
                Set(TextBlock.FontSizeProperty, 13d),
                Set(TextBlock.FontWeightProperty, FontWeight.Medium)));
            styles.Add(NewStyle(Inside(Of<Border>("bn-base", "on"), typeof(TextBlock), "bn-glyph"),
                Resource(TextBlock.ForegroundProperty, "brush.accent")));
            styles.Add(NewStyle(Of<TextBlock>("bn-glyph", "lead"),
                Set(Visual.OpacityProperty, 0.5d)));
            styles.Add(NewStyle(Inside(Of<Border>("bn-base", "on"), typeof(TextBlock), "bn-glyph", "lead"),
                Set(Visual.OpacityProperty, 0.4d)));
            styles.Add(NewStyle(Of<TextBlock>("bn-glyph", "neg"),
                Resource(TextBlock.ForegroundProperty, "brush.neg")));
            styles.Add(NewStyle(Inside(Of<Border>("bn-base", "on"), typeof(TextBlock), "bn-glyph", "neg"),
                Resource(TextBlock.ForegroundProperty, "brush.neg")));

            // Caret
            styles.Add(NewStyle(Of<Rectangle>("bn-caret"),
                Set(Layoutable.WidthProperty, 2d),
                Set(Layoutable.HeightProperty, 19d),
                Set(Shape.FillProperty, new ImmutableSolidColorBrush(TransparentWhite))));
            var activeCaret = NewStyle(Inside(Of<Border>("bn-base", "on"), typeof(Rectangle), "bn-caret"),
                Resource(Shape.FillProperty, "brush.accent"));
            activeCaret.Animations.Add(CaretBlink());
            styles.Add(activeCaret);
            styles.Add(NewStyle(Inside(Of<Border>("bn-base", "mono"), typeof(Rectangle), "bn-caret"),
                Set(Layoutable.HeightProperty, 13d)));

            // Header
            styles.Add(NewStyle(Of<TextBlock>("bn-head"),
                Resource(TextBlock.FontFamilyProperty, "font.display"),
                Set(TextBlock.FontSizeProperty, 17d),
                Resource(TextBlock.ForegroundProperty, "brush.ink")));
            styles.Add(NewStyle(Of<TextBlock>("bn-head", "op"),
                Resource(TextBlock.ForegroundProperty, "brush.accent"),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold)));
            styles.Add(NewStyle(Of<TextBlock>("bn-head-sub"),
                Resource(TextBlock.FontFamilyProperty, "font.mono"),
                Set(TextBlock.FontSizeProperty, 10d),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim")));

            // Bit cells
            styles.Add(NewStyle(Of<Button>("bn-cell"),
                Set(Layoutable.WidthProperty, 24d),
                Set(Layoutable.HeightProperty, 24d),
                Set(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(6, 6, 6, 6)),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                Resource(TemplatedControl.FontFamilyProperty, "font.mono"),
                Set(TemplatedControl.FontSizeProperty, 13d),
                Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1))));
            styles.Add(NewStyle(Of<Button>("bn-cell", "zero"),
                Resource(TemplatedControl.BackgroundProperty, "brush.surface"),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink.dim"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.line")));
            styles.Add(NewStyle(Presenter(Of<Button>("bn-cell", "zero", ":pointerover")),
                Resource(ContentPresenter.BackgroundProperty, "brush.key.hover")));
            styles.Add(NewStyle(Of<Button>("bn-cell", "one"),
                Resource(TemplatedControl.BackgroundProperty, "brush.accent"),
                Resource(TemplatedControl.ForegroundProperty, "brush.on.accent"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.accent")));
            styles.Add(NewStyle(Presenter(Of<Button>("bn-cell", "one", ":pointerover")),
                Resource(ContentPresenter.BackgroundProperty, "brush.accent")));
            styles.Add(NewStyle(Of<Button>("bn-cell", "sign"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.neg"),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1.6, 1.6, 1.6, 1.6))));
            styles.Add(NewStyle(Of<Button>("bn-cell", "sign", "one"),
                Resource(TemplatedControl.BackgroundProperty, "brush.neg")));
            styles.Add(NewStyle(Presenter(Of<Button>("bn-cell", "sign", "one", ":pointerover")),
                Resource(ContentPresenter.BackgroundProperty, "brush.neg")));
            styles.Add(NewStyle(Of<Button>("bn-cell", "focus"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.accent"),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(2, 2, 2, 2))));
            styles.Add(NewStyle(Of<TextBlock>("bn-ix"),
                Resource(TextBlock.FontFamilyProperty, "font.mono"),
                Set(TextBlock.FontSizeProperty, 8d),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim"),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)));
            styles.Add(NewStyle(Of<TextBlock>("bn-ix", "sign"),
                Resource(TextBlock.ForegroundProperty, "brush.neg"),
                Set(TextBlock.FontWeightProperty, FontWeight.Bold)));
            styles.Add(NewStyle(Of<TextBlock>("bn-cluster-hd"),
                Resource(TextBlock.FontFamilyProperty, "font.ui"),
                Set(TextBlock.FontSizeProperty, 9.5d),
                Set(TextBlock.FontWeightProperty, FontWeight.Bold),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim"),
                Set(Layoutable.MarginProperty, new Thickness(2, 0, 0, 0))));

            // Keypad keys
            styles.Add(NewStyle(Of<Button>("bn-key"),
                Set(Layoutable.MinHeightProperty, 35d),
                Set(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(11, 11, 11, 11)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
            styles.Add(NewStyle(Of<Button>("bn-key", "dig"),
                Resource(TemplatedControl.FontFamilyProperty, "font.display"),
                Set(TemplatedControl.FontSizeProperty, 18d),
                Set(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                Resource(TemplatedControl.BackgroundProperty, "brush.key"),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.line")));
            styles.Add(NewStyle(Presenter(Of<Button>("bn-key", "dig", ":pointerover")),
                Resource(ContentPresenter.BackgroundProperty, "brush.key.hover")));
            styles.Add(NewStyle(Of<Button>("bn-key", "dig", "hex"),
                Resource(TemplatedControl.ForegroundProperty, "brush.series2")));
            styles.Add(NewStyle(Of<Button>("bn-key", "dig", ":disabled"),
                Set(Visual.OpacityProperty, 0.32d)));
            styles.Add(NewStyle(Presenter(Of<Button>("bn-key", "dig", ":disabled")),
                Set(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(TransparentWhite)),
                Resource(ContentPresenter.BorderBrushProperty, "brush.line"),
                Set(ContentPresenter.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Resource(ContentPresenter.ForegroundProperty, "brush.ink.dim")));
            styles.Add(NewStyle(Presenter(Of<Button>("bn-key", "dig", "hex", ":disabled")),
                Resource(ContentPresenter.ForegroundProperty, "brush.series2")));
            styles.Add(NewStyle(Of<Button>("bn-key", "op"),
                Resource(TemplatedControl.FontFamilyProperty, "font.ui"),
                Set(TemplatedControl.FontSizeProperty, 13d),
                Set(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                Resource(TemplatedControl.BackgroundProperty, "brush.accent.soft"),
                Resource(TemplatedControl.ForegroundProperty, "brush.accent"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.op.border")));
            styles.Add(NewStyle(Of<Button>("bn-key", "op", "hot"),
                Resource(TemplatedControl.BackgroundProperty, "brush.accent"),
                Resource(TemplatedControl.ForegroundProperty, "brush.on.accent"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.accent")));
            styles.Add(NewStyle(Presenter(Of<Button>("bn-key", "op", "hot", ":pointerover")),
                Resource(ContentPresenter.BackgroundProperty, "brush.accent")));
            styles.Add(NewStyle(Of<Button>("bn-key", "bit"),
                Resource(TemplatedControl.FontFamilyProperty, "font.ui"),
                Set(TemplatedControl.FontSizeProperty, 12.5d),
                Set(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                Resource(TemplatedControl.BackgroundProperty, "brush.key"),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.line")));
            styles.Add(NewStyle(Presenter(Of<Button>("bn-key", "bit", ":pointerover")),
                Resource(ContentPresenter.BackgroundProperty, "brush.key.hover")));
            styles.Add(NewStyle(Of<Button>("bn-key", "util"),
                Resource(TemplatedControl.FontFamilyProperty, "font.ui"),
                Set(TemplatedControl.FontSizeProperty, 14d),
                Set(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                Set(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(TransparentWhite)),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink.dim"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.line")));
            styles.Add(NewStyle(Presenter(Of<Button>("bn-key", "util", ":pointerover")),
                Resource(ContentPresenter.BackgroundProperty, "brush.key.press")));
            styles.Add(NewStyle(Of<Button>("bn-key", "eq"),
                Resource(TemplatedControl.FontFamilyProperty, "font.ui"),
                Set(TemplatedControl.FontSizeProperty, 24d),
                Set(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                Resource(TemplatedControl.BackgroundProperty, "brush.accent"),
                Resource(TemplatedControl.ForegroundProperty, "brush.on.accent"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.accent")));
            styles.Add(NewStyle(Presenter(Of<Button>("bn-key", "eq", ":pointerover")),
                Resource(ContentPresenter.BackgroundProperty, "brush.accent")));
            styles.Add(NewStyle(Of<Button>("bn-key", "cnt"),
                Resource(TemplatedControl.BackgroundProperty, "brush.screen"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.line")));
            styles.Add(NewStyle(Presenter(Of<Button>("bn-key", "cnt", ":pointerover")),
                Resource(ContentPresenter.BackgroundProperty, "brush.key.press")));
            styles.Add(NewStyle(Of<TextBlock>("bn-cnt-l"),
                Resource(TextBlock.FontFamilyProperty, "font.ui"),
                Set(TextBlock.FontSizeProperty, 8.5d),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim"),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)));
            styles.Add(NewStyle(Of<TextBlock>("bn-cnt-v"),
                Resource(TextBlock.FontFamilyProperty, "font.mono"),
                Set(TextBlock.FontSizeProperty, 16d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Resource(TextBlock.ForegroundProperty, "brush.accent"),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)));

            // Key error badge and notes
            styles.Add(NewStyle(Of<Border>("bn-keyerr"),
                Resource(Border.BackgroundProperty, "brush.surface"),
                Resource(Border.BorderBrushProperty, "brush.neg"),
                Set(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(9, 9, 9, 9)),
                Set(Decorator.PaddingProperty, new Thickness(11, 6, 11, 6)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)));
            styles.Add(NewStyle(Inside(Of<Border>("bn-keyerr"), typeof(TextBlock)),
                Resource(TextBlock.FontFamilyProperty, "font.ui"),
                Set(TextBlock.FontSizeProperty, 11.5d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Resource(TextBlock.ForegroundProperty, "brush.neg")));
            styles.Add(NewStyle(Of<Border>("bn-mnote"),
                Resource(Border.BackgroundProperty, "brush.screen"),
                Resource(Border.BorderBrushProperty, "brush.line"),
                Set(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(12, 12, 12, 12)),
                Set(Decorator.PaddingProperty, new Thickness(14, 11, 14, 11))));
            styles.Add(NewStyle(Of<Border>("bn-mnote", "error"),
                Resource(Border.BackgroundProperty, "brush.accent.soft"),
                Resource(Border.BorderBrushProperty, "brush.op.border")));

            // Registers and working text
            styles.Add(NewStyle(Of<TextBlock>("bn-reg-name"),
                Resource(TextBlock.FontFamilyProperty, "font.ui"),
                Set(TextBlock.FontSizeProperty, 13d),
                Resource(TextBlock.ForegroundProperty, "brush.ink")));
            styles.Add(NewStyle(Of<TextBlock>("bn-reg-val"),
                Resource(TextBlock.FontFamilyProperty, "font.mono"),
                Set(TextBlock.FontSizeProperty, 13d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Resource(TextBlock.ForegroundProperty, "brush.accent")));
            styles.Add(NewStyle(Of<TextBlock>("bn-reg-val", "dim"),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim")));
            styles.Add(NewStyle(Of<TextBlock>("bn-work"),
                Resource(TextBlock.FontFamilyProperty, "font.mono"),
                Set(TextBlock.FontSizeProperty, 11d),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim")));
        }

        private static Avalonia.Animation.Animation CaretBlink()
        {
            var blink = new Avalonia.Animation.Animation
            {
                Duration = TimeSpan.FromSeconds(1),
                IterationCount = IterationCount.Infinite,
            };
            blink.Children.Add(OpacityFrame(0.0, 1d));
            blink.Children.Add(OpacityFrame(0.5, 1d));
            blink.Children.Add(OpacityFrame(0.51, 0d));
            blink.Children.Add(OpacityFrame(1.0, 0d));
            return blink;
        }

        private static KeyFrame OpacityFrame(double cue, double opacity)
        {
            var frame = new KeyFrame { Cue = new Cue(cue) };
            frame.Setters.Add(new Setter(Visual.OpacityProperty, opacity));
            return frame;
        }

        private static Style NewStyle(Selector selector, params SetterBase[] setters)
        {
            var style = new Style { Selector = selector };
            foreach (var setter in setters)
            {
                style.Add(setter);
            }
            return style;
        }

        private static Setter Set(AvaloniaProperty property, object value) => new Setter(property, value);

        private static Setter Resource(AvaloniaProperty property, string key) =>
            new Setter(property, new DynamicResourceExtension(key));

        private static Selector Of<T>(params string[] classes) =>
            WithClasses(Selectors.OfType(null, typeof(T)), classes);

        private static Selector Inside(Selector ancestor, Type type, params string[] classes) =>
            WithClasses(Selectors.OfType(Selectors.Descendant(ancestor), type), classes);

        private static Selector Presenter(Selector owner) =>
            Selectors.Name(Selectors.OfType(Selectors.Template(owner), typeof(ContentPresenter)), "PART_ContentPresenter");

        private static Selector WithClasses(Selector selector, string[] classes)
        {
            foreach (var name in classes)
            {
                selector = Selectors.Class(selector, name);
            }
            return selector;
        }
    }
}
