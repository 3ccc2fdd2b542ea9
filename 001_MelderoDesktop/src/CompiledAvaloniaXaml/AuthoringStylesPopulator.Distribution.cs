/*
 * Builds the compiled styles for the distribution view and appends them to the given Styles
 * collection, one Style per selector, in the order written. Local helpers turn a control type into
 * a root selector, pair a property with either a literal value or a dynamic resource key, and wrap
 * the setters into a Style that is added right away. Each combined selector, such as a base class
 * plus "accent", "on" or "ghost", comes after its base style and sets only the properties that
 * differ from it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class AuthoringStylesPopulator
    {
        // Styles of Resources/Components/Distribution.axaml
        public static void PopulateDistributionStyles(IServiceProvider serviceProvider, Styles styles)
        {
            // Starts a chain from no previous selector, so the style matches controls of exactly
            // this type and not controls that derive from it.
            Selector Of(Type type) => Selectors.OfType((Selector)null, type);
            Setter Value(AvaloniaProperty property, object value) => new Setter(property, value);
            // Each setter holds a DynamicResourceExtension for the key rather than a resolved
            // value, so the brush or font is looked up where the style is applied and follows
            // later resource changes, such as a theme switch.
            Setter Resource(AvaloniaProperty property, string key) => new Setter(property, new DynamicResourceExtension(key));
            // Captures the outer styles parameter, so each call adds its Style as the next entry.
            void Add(Selector selector, params Setter[] setters)
            {
                var style = new Style { Selector = selector };
                foreach (var setter in setters)
                {
                    style.Setters.Add(setter);
                }
                styles.Add(style);
            }

            Add(Selectors.Class(Of(typeof(TextBlock)), "trace-seg"),
                Resource(TextBlock.FontFamilyProperty, "font.mono"),
                Value(TextBlock.FontSizeProperty, 12d),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim"));

            // Matches a TextBlock that has both classes. It keeps the mono font and the 12 size
            // from the base trace-seg style, and changes only the colour and weight.
            Add(Selectors.Class(Selectors.Class(Of(typeof(TextBlock)), "trace-seg"), "accent"),
                Resource(TextBlock.ForegroundProperty, "brush.accent"),
                Value(TextBlock.FontWeightProperty, FontWeight.SemiBold));

            // The shadow string is offset x 0, offset y 10, blur 26, spread -12, then a colour.
            // The colour is ARGB black with alpha 0x40, about 25% opacity. The negative spread
            // shrinks the shadow so it shows mostly below the card.
            Add(Selectors.Class(Of(typeof(Border)), "dist-trace"),
                Resource(Border.BackgroundProperty, "brush.surface"),
                Resource(Border.BorderBrushProperty, "brush.line"),
                Value(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                Value(Border.CornerRadiusProperty, new CornerRadius(10d, 10d, 10d, 10d)),
                Value(Decorator.PaddingProperty, new Thickness(11d, 8d, 11d, 8d)),
                Value(Border.BoxShadowProperty, BoxShadows.Parse("0 10 26 -12 #40000000")));

            // Same card shape as dist-trace, but with radius 11, horizontal padding 13, and a
            // stronger shadow: spread -10 and alpha 0x4D, about 30%.
            Add(Selectors.Class(Of(typeof(Border)), "dist-area"),
                Resource(Border.BackgroundProperty, "brush.surface"),
                Resource(Border.BorderBrushProperty, "brush.line"),
                Value(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                Value(Border.CornerRadiusProperty, new CornerRadius(11d, 11d, 11d, 11d)),
                Value(Decorator.PaddingProperty, new Thickness(13d, 8d, 13d, 8d)),
                Value(Border.BoxShadowProperty, BoxShadows.Parse("0 10 26 -10 #4D000000")));

            Add(Selectors.Class(Of(typeof(TextBlock)), "dist-group"),
                Resource(TextBlock.FontFamilyProperty, "font.ui"),
                Value(TextBlock.FontSizeProperty, 10d),
                Value(TextBlock.FontWeightProperty, FontWeight.Bold),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim"),
                Value(Layoutable.MarginProperty, new Thickness(6d, 12d, 6d, 5d)));

            // The colour has alpha 0, so the button looks see-through. It still has a non-null
            // brush, so its whole area responds to pointer input.
            Add(Selectors.Class(Of(typeof(Button)), "dist-item"),
                Value(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                Value(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
                Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(9d, 9d, 9d, 9d)),
                Value(TemplatedControl.PaddingProperty, new Thickness(9d, 7d, 9d, 7d)),
                Value(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                Value(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                Resource(TemplatedControl.FontFamilyProperty, "font.ui"),
                Value(TemplatedControl.FontSizeProperty, 12.5),
                Value(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink.dim"));

            // Reaches into the Button's template. It takes effect only while the button has the
            // dist-item class, is under the pointer, and its template has a ContentPresenter named
            // PART_ContentPresenter.
            Add(Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Class(Of(typeof(Button)), "dist-item"), ":pointerover")), typeof(ContentPresenter)), "PART_ContentPresenter"),
                Resource(ContentPresenter.BackgroundProperty, "brush.key.press"));

            Add(Selectors.Class(Selectors.Class(Of(typeof(Button)), "dist-item"), "on"),
                Resource(TemplatedControl.BackgroundProperty, "brush.accent.soft"),
                Resource(TemplatedControl.ForegroundProperty, "brush.accent"));

            Add(Selectors.Class(Of(typeof(TextBlock)), "dist-resval"),
                Resource(TextBlock.FontFamilyProperty, "font.display"),
                Value(TextBlock.FontSizeProperty, 40d),
                Value(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Resource(TextBlock.ForegroundProperty, "brush.accent"),
                Value(TextBlock.LineHeightProperty, 44d));

            // The ghost variant keeps the display font and the 44 LineHeight from dist-resval. Its
            // 30-size text therefore stays on the same line height as the 40-size value.
            Add(Selectors.Class(Selectors.Class(Of(typeof(TextBlock)), "dist-resval"), "ghost"),
                Value(TextBlock.FontSizeProperty, 30d),
                Value(TextBlock.FontWeightProperty, FontWeight.Normal),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim"));

            Add(Selectors.Class(Of(typeof(Border)), "dist-badge"),
                Resource(Border.BackgroundProperty, "brush.surface"),
                Resource(Border.BorderBrushProperty, "brush.line"),
                Value(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                Value(Border.CornerRadiusProperty, new CornerRadius(8d, 8d, 8d, 8d)),
                Value(Decorator.PaddingProperty, new Thickness(10d, 5d, 10d, 5d)));

            Add(Selectors.Class(Selectors.Class(Of(typeof(Border)), "dist-badge"), "on"),
                Resource(Border.BorderBrushProperty, "brush.op.border"));

            // The Child selector matches only TextBlocks that are direct children of a dist-badge
            // Border, not ones nested deeper.
            Add(Selectors.OfType(Selectors.Child(Selectors.Class(Of(typeof(Border)), "dist-badge")), typeof(TextBlock)),
                Resource(TextBlock.FontFamilyProperty, "font.ui"),
                Value(TextBlock.FontSizeProperty, 11d),
                Value(TextBlock.FontWeightProperty, FontWeight.Bold),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim"));

            // Overrides only the dim foreground set above, for badges that also carry "on". Font,
            // size and weight still come from the plain badge child style.
            Add(Selectors.OfType(Selectors.Child(Selectors.Class(Selectors.Class(Of(typeof(Border)), "dist-badge"), "on")), typeof(TextBlock)),
                Resource(TextBlock.ForegroundProperty, "brush.accent"));

            // Sets no background, so only a 1.5-thick border in the op.border brush is drawn
            // around the padded content.
            Add(Selectors.Class(Of(typeof(Border)), "dist-paste"),
                Resource(Border.BorderBrushProperty, "brush.op.border"),
                Value(Border.BorderThicknessProperty, new Thickness(1.5d, 1.5d, 1.5d, 1.5d)),
                Value(Border.CornerRadiusProperty, new CornerRadius(11d, 11d, 11d, 11d)),
                Value(Decorator.PaddingProperty, new Thickness(9d, 9d, 9d, 9d)));
        }
    }
}
