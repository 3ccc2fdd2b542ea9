/*
 * Builds the keycap button look in code: each call adds one Avalonia Style, pairing a selector
 * with its setters, to the end of the caller's Styles collection. PopulateKeycapStyles builds
 * selectors with Keycap, ContentPresenterOf and TextBlockClass. It builds setters with the local
 * Resource helper, which holds a theme resource looked up through the service provider, or with
 * Fixed, which holds a literal value. The base Button.keycap style comes first, then variants
 * keyed by extra classes and pseudo-classes. Order matters because AddStyle appends, and in
 * Avalonia a later matching style wins a conflicting setter of the same priority.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Meldero.Desktop.Controls.MathPrimitives;

namespace CompiledAvaloniaXaml
{
    public partial class AuthoringStylesPopulator
    {
        /// <summary>
        /// Both pressed styles (generic and "eq") reuse this string, so the press nudge stays the
        /// same. It moves the key down 1px and scales it to 98.5%, about the centre set by
        /// RenderTransformOrigin in the base style.
        /// </summary>
        private const string PressedTransform = "translateY(1px) scale(0.985)";

        /// <summary>
        /// The serviceProvider is captured by Resource and passed to every
        /// DynamicResourceExtension.ProvideValue call, so it must be valid for the whole
        /// population.
        /// </summary>
        public static void PopulateKeycapStyles(IServiceProvider serviceProvider, Styles styles)
        {
            // Wraps the key in DynamicResourceExtension, so the setter follows the resource by key
            // rather than a fixed brush or font. Changing a theme resource then restyles keys
            // without rebuilding these styles.
            Setter Resource(AvaloniaProperty property, string key) =>
                new Setter { Property = property, Value = new DynamicResourceExtension(key).ProvideValue(serviceProvider) };

            // Base defaults that every keycap variant starts from; later class styles override
            // only the properties they set. "+tnum" selects OpenType tabular figures, so digits
            // share one width. The transitions animate the pressed transform over 80ms and
            // hover/press background changes over 150ms.
            AddStyle(styles, Keycap(),
                Resource(TemplatedControl.BackgroundProperty, "brush.key"),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.line"),
                Fixed(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                Resource(TemplatedControl.CornerRadiusProperty, "radius.key"),
                Fixed(Layoutable.MinHeightProperty, 54d),
                Fixed(TemplatedControl.PaddingProperty, new Thickness(0)),
                Fixed(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Fixed(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                Fixed(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                Fixed(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                Resource(TemplatedControl.FontFamilyProperty, "font.display"),
                Fixed(TemplatedControl.FontSizeProperty, 22d),
                Fixed(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                Fixed(TemplatedControl.FontFeaturesProperty, new FontFeatureCollection { FontFeature.Parse("+tnum") }),
                Fixed(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative)),
                Fixed(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(80) },
                    new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(150) },
                }));

            // Box shadow is set on the template's content presenter rather than on the Button, so
            // it goes through ContentPresenterOf.
            AddStyle(styles, ContentPresenterOf(Keycap()),
                Fixed(ContentPresenter.BoxShadowProperty, BoxShadows.Parse("0 2 4 0 #12503C1E, inset 0 0 0 1 #16000000")));

            // The hover brush is set on the presenter here and on the Button itself in the next
            // style. These are separate rules, so editing one changes only that element.
            AddStyle(styles, ContentPresenterOf(Keycap(":pointerover")),
                Resource(ContentPresenter.BackgroundProperty, "brush.key.hover"));

            AddStyle(styles, Keycap(":pointerover"),
                Resource(TemplatedControl.BackgroundProperty, "brush.key.hover"));

            // Because the base style registers a TransformOperationsTransition, this transform
            // animates in and back out over 80ms instead of jumping.
            AddStyle(styles, Keycap(":pressed"),
                Resource(TemplatedControl.BackgroundProperty, "brush.key.press"),
                Fixed(Visual.RenderTransformProperty, TransformOperations.Parse(PressedTransform)));

            AddStyle(styles, ContentPresenterOf(Keycap(":pressed")),
                Resource(ContentPresenter.BackgroundProperty, "brush.key.press"));

            // Repeats the base size of 22 explicitly; only the weight actually differs from the
            // base.
            AddStyle(styles, Keycap("digit"),
                Fixed(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                Fixed(TemplatedControl.FontSizeProperty, 22d));

            AddStyle(styles, Keycap("op"),
                Resource(TemplatedControl.BackgroundProperty, "brush.accent.soft"),
                Resource(TemplatedControl.ForegroundProperty, "brush.accent"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.op.border"),
                Fixed(TemplatedControl.FontSizeProperty, 26d),
                Fixed(TemplatedControl.FontWeightProperty, FontWeight.Medium));

            AddStyle(styles, Keycap("fn"),
                Resource(TemplatedControl.ForegroundProperty, "brush.accent"),
                Resource(TemplatedControl.FontFamilyProperty, "font.ui"),
                Fixed(TemplatedControl.FontSizeProperty, 19d),
                Fixed(TemplatedControl.FontWeightProperty, FontWeight.Bold));

            // Descendant plus OfType matches these math presenters anywhere inside an "fn" key, so
            // their ink uses the same accent as the key text. There is one style per presenter
            // type; any other MathPrimitive type inside an fn key gets no override.
            AddStyle(styles, Selectors.OfType(Selectors.Descendant(Keycap("fn")), typeof(FracPresenter)),
                Resource(MathPrimitive.InkOverrideProperty, "brush.accent"));

            AddStyle(styles, Selectors.OfType(Selectors.Descendant(Keycap("fn")), typeof(RootPresenter)),
                Resource(MathPrimitive.InkOverrideProperty, "brush.accent"));

            AddStyle(styles, Selectors.OfType(Selectors.Descendant(Keycap("fn")), typeof(SupSubPresenter)),
                Resource(MathPrimitive.InkOverrideProperty, "brush.accent"));

            AddStyle(styles, Keycap("util"),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink.dim"),
                Resource(TemplatedControl.FontFamilyProperty, "font.ui"),
                Fixed(TemplatedControl.FontSizeProperty, 18d),
                Fixed(TemplatedControl.FontWeightProperty, FontWeight.Normal));

            // The alpha byte of the ARGB value is zero, so the background is fully transparent.
            // MinHeight 34 overrides the base 54, making memory keys shorter.
            AddStyle(styles, Keycap("mem"),
                Fixed(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink.dim"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.line"),
                Resource(TemplatedControl.CornerRadiusProperty, "radius.key.mem"),
                Fixed(Layoutable.MinHeightProperty, 34d),
                Resource(TemplatedControl.FontFamilyProperty, "font.ui"),
                Fixed(TemplatedControl.FontSizeProperty, 12d),
                Fixed(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                Fixed(TemplatedControl.LetterSpacingProperty, 0.36d));

            // This replaces the base presenter shadow for "mem" keys: the drop shadow is dropped
            // and only the inset ring is kept.
            AddStyle(styles, ContentPresenterOf(Keycap("mem")),
                Fixed(ContentPresenter.BoxShadowProperty, BoxShadows.Parse("inset 0 0 0 1 #16000000")));

            // On hover a memory key takes the normal key colours, so it only shows a filled face
            // while hovered.
            AddStyle(styles, Keycap("mem", ":pointerover"),
                Resource(TemplatedControl.BackgroundProperty, "brush.key"),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink"));

            // BorderThickness 0 removes the 1px border the base style gives every keycap.
            AddStyle(styles, Keycap("eq"),
                Resource(TemplatedControl.BackgroundProperty, "brush.accent"),
                Resource(TemplatedControl.ForegroundProperty, "brush.on.accent"),
                Fixed(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                Fixed(TemplatedControl.FontSizeProperty, 28d),
                Fixed(TemplatedControl.FontWeightProperty, FontWeight.Bold));

            AddStyle(styles, ContentPresenterOf(Keycap("eq")),
                Fixed(ContentPresenter.BoxShadowProperty, BoxShadows.Parse("0 6 18 -6 #99D2823F")));

            // This is added after the generic :pointerover style, so it wins and keeps the accent
            // fill instead of brush.key.hover.
            AddStyle(styles, Keycap("eq", ":pointerover"),
                Resource(TemplatedControl.BackgroundProperty, "brush.accent"),
                Resource(TemplatedControl.ForegroundProperty, "brush.on.accent"));

            // The presenter gets the same treatment as the Button: accent background to override
            // the generic hover presenter rule, plus a stronger hover shadow.
            AddStyle(styles, ContentPresenterOf(Keycap("eq", ":pointerover")),
                Resource(ContentPresenter.BackgroundProperty, "brush.accent"),
                Fixed(ContentPresenter.BoxShadowProperty, BoxShadows.Parse("0 10 26 -6 #CCD2823F, inset 0 0 0 200 #2BFFFFFF")));

            // This keeps the accent fill when pressed, overriding brush.key.press from the generic
            // :pressed style, while reusing the shared press transform.
            AddStyle(styles, Keycap("eq", ":pressed"),
                Resource(TemplatedControl.BackgroundProperty, "brush.accent"),
                Fixed(Visual.RenderTransformProperty, TransformOperations.Parse(PressedTransform)));

            AddStyle(styles, Keycap("ans"),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink.dim"),
                Fixed(TemplatedControl.FontSizeProperty, 16d),
                Fixed(TemplatedControl.LetterSpacingProperty, 0.64d));

            // TextBlockClass selectors are not scoped to keycaps; any TextBlock with this class
            // anywhere in scope of these styles is matched.
            AddStyle(styles, TextBlockClass("keycap-second-hint"),
                Resource(TextBlock.ForegroundProperty, "brush.accent"));

            AddStyle(styles, TextBlockClass("keycap-corner-shift"),
                Resource(TextBlock.FontFamilyProperty, "font.ui"),
                Resource(TextBlock.ForegroundProperty, "brush.corner.shift"));

            AddStyle(styles, TextBlockClass("keycap-corner-ctrl"),
                Resource(TextBlock.FontFamilyProperty, "font.ui"),
                Resource(TextBlock.ForegroundProperty, "brush.corner.ctrl"));

            AddStyle(styles, TextBlockClass("keycap-corner-alpha"),
                Resource(TextBlock.FontFamilyProperty, "font.ui"),
                Resource(TextBlock.ForegroundProperty, "brush.corner.alpha"));

            // This matches only when all of "util", "latched" and "latched-shift" are present. Its
            // :pointerover partner re-sets background and foreground so the generic hover brush
            // does not replace the latched colours. BorderBrush needs no hover partner because no
            // hover style changes it.
            AddStyle(styles, Keycap("util", "latched", "latched-shift"),
                Resource(TemplatedControl.BackgroundProperty, "brush.corner.shift.soft"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.corner.shift.ring"),
                Resource(TemplatedControl.ForegroundProperty, "brush.corner.shift"));

            AddStyle(styles, Keycap("util", "latched", "latched-shift", ":pointerover"),
                Resource(TemplatedControl.BackgroundProperty, "brush.corner.shift.soft"),
                Resource(TemplatedControl.ForegroundProperty, "brush.corner.shift"));

            AddStyle(styles, Keycap("util", "latched", "latched-ctrl"),
                Resource(TemplatedControl.BackgroundProperty, "brush.corner.ctrl.soft"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.corner.ctrl.ring"),
                Resource(TemplatedControl.ForegroundProperty, "brush.corner.ctrl"));

            AddStyle(styles, Keycap("util", "latched", "latched-ctrl", ":pointerover"),
                Resource(TemplatedControl.BackgroundProperty, "brush.corner.ctrl.soft"),
                Resource(TemplatedControl.ForegroundProperty, "brush.corner.ctrl"));

            AddStyle(styles, Keycap("util", "latched", "latched-alpha"),
                Resource(TemplatedControl.BackgroundProperty, "brush.corner.alpha.soft"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.corner.alpha.ring"),
                Resource(TemplatedControl.ForegroundProperty, "brush.corner.alpha"));

            AddStyle(styles, Keycap("util", "latched", "latched-alpha", ":pointerover"),
                Resource(TemplatedControl.BackgroundProperty, "brush.corner.alpha.soft"),
                Resource(TemplatedControl.ForegroundProperty, "brush.corner.alpha"));
        }

        /// <summary>
        /// Starts from Is(Button), which also matches Button subclasses, and chains one Class per
        /// argument, so every listed class must be present. Names starting with ':' are
        /// pseudo-classes in Avalonia. For example, Keycap("eq", ":pointerover") gives
        /// Button.keycap.eq:pointerover, and no arguments give plain Button.keycap.
        /// </summary>
        private static Selector Keycap(params string[] classes)
        {
            var selector = Selectors.Class(Selectors.Is(null, typeof(Button)), "keycap");
            foreach (var name in classes)
            {
                selector = Selectors.Class(selector, name);
            }
            return selector;
        }

        /// <summary>
        /// Template(owner) crosses into the owner's control template. The presenter must be exactly
        /// a ContentPresenter named PART_ContentPresenter; if the template uses another name, these
        /// styles match nothing.
        /// </summary>
        private static Selector ContentPresenterOf(Selector owner) =>
            Selectors.Name(Selectors.OfType(Selectors.Template(owner), typeof(ContentPresenter)), "PART_ContentPresenter");

        /// <summary>
        /// OfType matches the exact TextBlock type only, so TextBlock subclasses are not styled.
        /// </summary>
        private static Selector TextBlockClass(string name) =>
            Selectors.Class(Selectors.OfType(null, typeof(TextBlock)), name);

        /// <summary>
        /// A literal value with no resource lookup, so theme resource changes never affect it.
        /// </summary>
        private static Setter Fixed(AvaloniaProperty property, object value) =>
            new Setter { Property = property, Value = value };

        /// <summary>
        /// Setters are added in argument order and the style goes at the end of the collection.
        /// This makes the call order in PopulateKeycapStyles the precedence order.
        /// </summary>
        private static void AddStyle(Styles styles, Selector selector, params SetterBase[] setters)
        {
            var style = new Style { Selector = selector };
            foreach (var setter in setters)
            {
                style.Add(setter);
            }
            styles.Add(style);
        }
    }
}
