/*
 * Builds the button styles for an Avalonia style collection and adds them to the `Styles` passed
 * in. Each style pairs a selector with a list of setters. The selector matches a `Button` by style
 * class, optionally narrowed by a pseudo-class, or matches the `ContentPresenter` inside such a
 * button's template. Four variants are covered: primary, ghost, tool and caption. Each base style
 * is added before its hover or pressed styles, so that for equally specific matches the state
 * style, added later, wins.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml {
    public partial class AuthoringStylesPopulator
    {
        /// <summary>
        /// Appends styles to `obj` in a fixed order; that order is what lets the state styles
        /// override the base styles' backgrounds and foregrounds.
        /// </summary>
        public static void PopulateButtonStyles(IServiceProvider serviceProvider, Avalonia.Styling.Styles obj) {
            // ARGB with an alpha byte of zero, so brushes made from it are fully transparent.
            const uint transparentWhite = 0x00FFFFFFu;

            // Starts from a type selector for `Button` and chains one class selector per name. All
            // names must match, so ("caption", "close", ":pointerover") needs both classes plus
            // the hover pseudo-class, which Avalonia keeps in the same classes list with a leading
            // colon.
            static Selector ButtonWithClasses(params string[] classes)
            {
                Selector selector = Selectors.OfType(null, typeof (Button));
                foreach (var name in classes)
                {
                    selector = Selectors.Class(selector, name);
                }
                return selector;
            }

            // Matches the control named `PART_ContentPresenter` of type `ContentPresenter`,
            // searched inside the template of buttons matched by `buttonSelector`; it does not
            // match the button itself.
            static Selector ContentPresenterOf(Selector buttonSelector)
            {
                return Selectors.Name(Selectors.OfType(Selectors.Template(buttonSelector), typeof (ContentPresenter)), "PART_ContentPresenter");
            }

            // Wraps a resource key in a `DynamicResourceExtension`, so the setter takes its value
            // from a resource lookup by that key rather than from a value fixed here.
            static object DynamicResource(string key)
            {
                return new DynamicResourceExtension(key);
            }

            var primary = new Style { Selector = ButtonWithClasses("primary") };
            primary.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, DynamicResource("brush.accent")));
            primary.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource("brush.on.accent")));
            // With no border and a resource-driven accent fill, the primary button's edge is
            // defined only by its background and the rounded corners.
            primary.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0)));
            primary.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12.0, 12.0, 12.0, 12.0)));
            primary.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(18.0, 10.0, 18.0, 10.0)));
            primary.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, DynamicResource("font.ui")));
            primary.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 14.0));
            primary.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold));
            primary.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            primary.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            obj.Add(primary);

            // The box shadow is set on the template's presenter, not on the `Button`, so `primary`
            // classes without that named part get no shadow.
            var primaryPresenter = new Style { Selector = ContentPresenterOf(ButtonWithClasses("primary")) };
            // Shadow string order is x offset, y offset, blur, spread, colour. Here the offset is
            // 0,8, the blur 20 and the spread -8; the negative spread pulls the shadow in so it
            // shows mostly below the button.
            primaryPresenter.Setters.Add(new Setter(ContentPresenter.BoxShadowProperty, BoxShadows.Parse("0 8 20 -8 #99D2823F")));
            obj.Add(primaryPresenter);

            var primaryHoverPresenter = new Style { Selector = ContentPresenterOf(ButtonWithClasses("primary", ":pointerover")) };
            // On hover the shadow grows to a y offset of 10 and a blur of 24, with a different
            // colour value, so the button appears to lift.
            primaryHoverPresenter.Setters.Add(new Setter(ContentPresenter.BoxShadowProperty, BoxShadows.Parse("0 10 24 -8 #B3D2823F")));
            obj.Add(primaryHoverPresenter);

            var primaryPressed = new Style { Selector = ButtonWithClasses("primary", ":pressed") };
            // The string is parsed with the invariant culture into a transform that moves the
            // button down 1 pixel while pressed. It uses a render transform, so layout and
            // neighbouring controls are not moved.
            primaryPressed.Setters.Add(new Setter(Visual.RenderTransformProperty, (ITransform)(new TransformConverter().ConvertFrom(null, CultureInfo.InvariantCulture, "translateY(1px)"))));
            obj.Add(primaryPressed);

            var ghost = new Style { Selector = ButtonWithClasses("ghost") };
            // A transparent fill leaves the ghost button showing only its 1-pixel border until the
            // hover style replaces the background.
            ghost.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(transparentWhite)));
            ghost.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource("brush.ink.dim")));
            ghost.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("brush.line")));
            ghost.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0, 1.0, 1.0, 1.0)));
            ghost.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12.0, 12.0, 12.0, 12.0)));
            ghost.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(18.0, 10.0, 18.0, 10.0)));
            ghost.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, DynamicResource("font.ui")));
            ghost.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 14.0));
            ghost.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
            ghost.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            ghost.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            obj.Add(ghost);

            // Matches only while the pointer is over a `ghost` button. Because it is added after
            // `ghost`, its background and foreground replace the base ones.
            var ghostHover = new Style { Selector = ButtonWithClasses("ghost", ":pointerover") };
            ghostHover.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, DynamicResource("brush.key.press")));
            ghostHover.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource("brush.ink")));
            obj.Add(ghostHover);

            var tool = new Style { Selector = ButtonWithClasses("tool") };
            // Width and MinWidth are both 30, and Height and MinHeight are both 30, so the tool
            // button stays a fixed 30×30 square. Padding is 0 so the content can use the whole
            // area.
            tool.Setters.Add(new Setter(Layoutable.WidthProperty, 30.0));
            tool.Setters.Add(new Setter(Layoutable.HeightProperty, 30.0));
            tool.Setters.Add(new Setter(Layoutable.MinWidthProperty, 30.0));
            tool.Setters.Add(new Setter(Layoutable.MinHeightProperty, 30.0));
            tool.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(transparentWhite)));
            tool.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource("brush.ink.dim")));
            tool.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0)));
            tool.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8.0, 8.0, 8.0, 8.0)));
            tool.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0.0, 0.0, 0.0, 0.0)));
            tool.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            tool.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            obj.Add(tool);

            var toolHover = new Style { Selector = ButtonWithClasses("tool", ":pointerover") };
            toolHover.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, DynamicResource("brush.key.press")));
            toolHover.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource("brush.ink")));
            obj.Add(toolHover);

            var caption = new Style { Selector = ButtonWithClasses("caption") };
            // The caption button is fixed at 38 wide by 30 high, with the minimums pinned the same
            // way as for tool buttons.
            caption.Setters.Add(new Setter(Layoutable.WidthProperty, 38.0));
            caption.Setters.Add(new Setter(Layoutable.HeightProperty, 30.0));
            caption.Setters.Add(new Setter(Layoutable.MinWidthProperty, 38.0));
            caption.Setters.Add(new Setter(Layoutable.MinHeightProperty, 30.0));
            caption.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(transparentWhite)));
            caption.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource("brush.ink.dim")));
            caption.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0)));
            caption.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7.0, 7.0, 7.0, 7.0)));
            caption.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0.0, 0.0, 0.0, 0.0)));
            caption.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            caption.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            obj.Add(caption);

            var captionHover = new Style { Selector = ButtonWithClasses("caption", ":pointerover") };
            captionHover.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, DynamicResource("brush.key.press")));
            captionHover.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, DynamicResource("brush.ink")));
            obj.Add(captionHover);

            // A close caption button under the pointer also matches `captionHover`. This style is
            // added later and is more specific, so the negative-state background and white
            // foreground take effect instead.
            var captionCloseHover = new Style { Selector = ButtonWithClasses("caption", "close", ":pointerover") };
            captionCloseHover.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, DynamicResource("brush.semantic.negative")));
            captionCloseHover.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(Colors.White)));
            obj.Add(captionCloseHover);
        }
    }
}
