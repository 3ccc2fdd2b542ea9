/*
 * Registers the onboarding screen's look as Avalonia styles and appends them, in source order, to
 * the Styles collection passed in. The local helpers keep each entry short. Dyn wraps a resource
 * key in a DynamicResourceExtension, so colours and fonts are looked up from resources at runtime.
 * Of starts a selector from a control type, Set pairs a property with a value, and Add turns a
 * selector plus setters into one Style. Order matters because Avalonia uses no CSS-style
 * specificity: when several matching styles set the same property, the one added later wins. That
 * is why every state variant such as "on" or "first" is added after its base rule.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace CompiledAvaloniaXaml;

public partial class AuthoringStylesPopulator
{
    /// <summary>Fills <paramref name="styles"/> with the onboarding component styles
    /// (Resources/Components/Onboarding.axaml).</summary>
    public static void BuildOnboardingStyles(IServiceProvider serviceProvider, Styles styles)
    {
        // Each call builds a fresh dynamic-resource reference rather than a fixed value. A control
        // using it re-resolves the key from its nearest resources, so swapping the resource
        // dictionaries restyles the whole onboarding UI without rebuilding these styles.
        static object Dyn(string key) => new DynamicResourceExtension(key);
        // Passing null as the previous selector makes this the start of a chain. An OfType
        // selector matches the exact type only, so a class derived from Border or TextBlock would
        // not pick these styles up.
        static Selector Of<T>() => Selectors.OfType(null, typeof(T));
        // Only wraps the Setter constructor, so each entry reads as property followed by value.
        static Setter Set(AvaloniaProperty property, object value) => new Setter(property, value);
        // This is a non-static local function because it captures the styles parameter; every call
        // appends exactly one Style to it, at the end.
        void Add(Selector selector, params Setter[] setters)
        {
            // The selector is fixed when the style is created; setters are added afterwards
            // through the Style's collection.
            var style = new Style { Selector = selector };
            // Setters are added in the order given. Within one style each property is set only
            // once, so that order has no visible effect.
            foreach (var setter in setters) style.Add(setter);
            // Appending keeps the source order, which is what lets later state rules override
            // earlier base rules.
            styles.Add(style);
        }

        // One immutable brush is shared by every setter below that needs a transparent fill,
        // background or border. Sharing is fine because an immutable brush cannot be changed
        // through any of them.
        var transparent = new ImmutableSolidColorBrush(Colors.Transparent);

        // Header bar and side panel
        Add(Of<Border>().Class("ob-bar"),
            Set(Layoutable.HeightProperty, 44d),
            Set(Border.BackgroundProperty, Dyn("brush.bar")),
            Set(Border.BorderBrushProperty, Dyn("brush.line")),
            Set(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
        // Thickness arguments run left, top, right, bottom, so (0, 0, 1, 0) draws only a 1px right
        // edge dividing the side panel from the main area. The bar above uses (0, 0, 0, 1) for a
        // bottom-only rule.
        Add(Of<Border>().Class("ob-side"),
            Set(Border.BackgroundProperty, Dyn("brush.screen")),
            Set(Border.BorderBrushProperty, Dyn("brush.line")),
            Set(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 0)));

        // Logo mark, name and caption
        Add(Of<Border>().Class("ob-mk"),
            Set(Layoutable.WidthProperty, 30d),
            Set(Layoutable.HeightProperty, 30d),
            Set(Border.CornerRadiusProperty, new CornerRadius(8)),
            Set(Border.BackgroundProperty, Dyn("brush.accent")));
        // Descendant matches a TextBlock at any depth inside the mark, not only a direct child.
        // Centering on both axes keeps the letter in the middle of the 30x30 tile.
        Add(Of<Border>().Class("ob-mk").Descendant().OfType(typeof(TextBlock)),
            Set(TextBlock.FontFamilyProperty, Dyn("font.display")),
            Set(TextBlock.FontSizeProperty, 16d),
            Set(TextBlock.FontWeightProperty, FontWeight.Bold),
            Set(TextBlock.ForegroundProperty, Dyn("brush.on.accent")),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // Vertical centering lines the name up with the 30px mark beside it in the header bar.
        Add(Of<TextBlock>().Class("ob-nm"),
            Set(TextBlock.FontFamilyProperty, Dyn("font.ui")),
            Set(TextBlock.FontSizeProperty, 14d),
            Set(TextBlock.FontWeightProperty, FontWeight.Bold),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink")),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // The caption is 12 against the name's 14, and uses the dimmed ink brush to set it apart.
        Add(Of<TextBlock>().Class("ob-cap"),
            Set(TextBlock.FontFamilyProperty, Dyn("font.ui")),
            Set(TextBlock.FontSizeProperty, 12d),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink.dim")));

        // Calculator preview
        Add(Of<Border>().Class("ob-pv"),
            Set(Layoutable.WidthProperty, 264d),
            Set(Border.CornerRadiusProperty, new CornerRadius(18)),
            Set(Border.BackgroundProperty, Dyn("brush.surface")),
            Set(Border.BorderBrushProperty, Dyn("brush.line")),
            Set(Border.BorderThicknessProperty, new Thickness(1)),
            Set(Decorator.PaddingProperty, new Thickness(16)),
            Set(Border.BoxShadowProperty, BoxShadows.Parse("0 20 50 -24 #66503C1E")));
        // Padding (16, 14, 16, 14) gives 16 left and right and 14 top and bottom inside the
        // preview display.
        Add(Of<Border>().Class("ob-pv-disp"),
            Set(Border.BackgroundProperty, Dyn("brush.screen")),
            Set(Border.BorderBrushProperty, Dyn("brush.line")),
            Set(Border.BorderThicknessProperty, new Thickness(1)),
            Set(Border.CornerRadiusProperty, new CornerRadius(12)),
            Set(Decorator.PaddingProperty, new Thickness(16, 14, 16, 14)));
        // Both the expression and result lines align right, so digits line up at the display's
        // right edge as on a calculator.
        Add(Of<TextBlock>().Class("ob-pv-expr"),
            Set(TextBlock.FontFamilyProperty, Dyn("font.display")),
            Set(TextBlock.FontSizeProperty, 13d),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink.dim")),
            Set(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        // At 30 the result is more than twice the expression's 13, making it the dominant line of
        // the display.
        Add(Of<TextBlock>().Class("ob-pv-res"),
            Set(TextBlock.FontFamilyProperty, Dyn("font.display")),
            Set(TextBlock.FontSizeProperty, 30d),
            Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink")),
            Set(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        // Keys fix only their height (44). Width is left to the layout that places them.
        Add(Of<Border>().Class("ob-pv-k"),
            Set(Layoutable.HeightProperty, 44d),
            Set(Border.CornerRadiusProperty, new CornerRadius(11)),
            Set(Border.BackgroundProperty, Dyn("brush.key")),
            Set(Border.BorderBrushProperty, Dyn("brush.line")),
            Set(Border.BorderThicknessProperty, new Thickness(1)));
        // These text settings apply to every preview key. The "op", "ut" and "eq" rules below
        // override only the properties they name.
        Add(Of<Border>().Class("ob-pv-k").Descendant().OfType(typeof(TextBlock)),
            Set(TextBlock.FontFamilyProperty, Dyn("font.display")),
            Set(TextBlock.FontSizeProperty, 15d),
            Set(TextBlock.FontWeightProperty, FontWeight.Medium),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink")),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // The selector needs both classes on the same Border. Only background and border colour
        // change; height, radius and thickness come from the base key rule.
        Add(Of<Border>().Class("ob-pv-k").Class("op"),
            Set(Border.BackgroundProperty, Dyn("brush.accent.soft")),
            Set(Border.BorderBrushProperty, Dyn("brush.op.border")));
        // Changes only the label colour of operator keys; font and alignment still come from the
        // base key text rule.
        Add(Of<Border>().Class("ob-pv-k").Class("op").Descendant().OfType(typeof(TextBlock)),
            Set(TextBlock.ForegroundProperty, Dyn("brush.accent")));
        // Utility keys switch to the UI font at 13 in semibold with dimmed ink. These later
        // settings replace the base key text's display font, size 15 and medium weight.
        Add(Of<Border>().Class("ob-pv-k").Class("ut").Descendant().OfType(typeof(TextBlock)),
            Set(TextBlock.FontFamilyProperty, Dyn("font.ui")),
            Set(TextBlock.FontSizeProperty, 13d),
            Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink.dim")));
        // Thickness 0 removes the 1px border the base key rule gives, so the equals key is a solid
        // accent block.
        Add(Of<Border>().Class("ob-pv-k").Class("eq"),
            Set(Border.BackgroundProperty, Dyn("brush.accent")),
            Set(Border.BorderThicknessProperty, new Thickness(0)));
        // Uses the on-accent text brush so the label stays readable on the accent background set
        // just above.
        Add(Of<Border>().Class("ob-pv-k").Class("eq").Descendant().OfType(typeof(TextBlock)),
            Set(TextBlock.ForegroundProperty, Dyn("brush.on.accent")));

        // Main area, step dots and step text
        Add(Of<Border>().Class("ob-main"),
            Set(Border.BackgroundProperty, Dyn("brush.surface")));
        // The corner radius of 2 is half the 4px height, so each 26x4 step dot has fully rounded
        // ends.
        Add(Of<Border>().Class("ob-dot"),
            Set(Layoutable.WidthProperty, 26d),
            Set(Layoutable.HeightProperty, 4d),
            Set(Border.CornerRadiusProperty, new CornerRadius(2)),
            Set(Border.BackgroundProperty, Dyn("brush.line")));
        // The current step's dot turns accent. This rule comes after the base dot rule so its
        // background wins.
        Add(Of<Border>().Class("ob-dot").Class("on"),
            Set(Border.BackgroundProperty, Dyn("brush.accent")));
        // Added after "on", so a dot carrying both "on" and "done" gets this brush, because the
        // later style wins.
        Add(Of<Border>().Class("ob-dot").Class("done"),
            Set(Border.BackgroundProperty, Dyn("brush.op.border")));
        // Letter spacing 1.1 spreads the small 11px step label's characters slightly.
        Add(Of<TextBlock>().Class("ob-stepno"),
            Set(TextBlock.FontFamilyProperty, Dyn("font.ui")),
            Set(TextBlock.FontSizeProperty, 11d),
            Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Set(TextBlock.LetterSpacingProperty, 1.1),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink.dim")),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // At size 28 the step title is the largest text in the main area.
        Add(Of<TextBlock>().Class("ob-title"),
            Set(TextBlock.FontFamilyProperty, Dyn("font.ui")),
            Set(TextBlock.FontSizeProperty, 28d),
            Set(TextBlock.FontWeightProperty, FontWeight.Bold),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink")));
        // A line height of 21 on 14px text gives 1.5x spacing for the wrapped body. The 10px top
        // margin separates it from the title above.
        Add(Of<TextBlock>().Class("ob-body"),
            Set(TextBlock.FontFamilyProperty, Dyn("font.ui")),
            Set(TextBlock.FontSizeProperty, 14d),
            Set(TextBlock.LineHeightProperty, 21d),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink.dim")),
            Set(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            Set(Layoutable.MarginProperty, new Thickness(0, 10, 0, 0)));

        // Buttons
        Add(Of<Button>().Class("ob-btn-primary"),
            Set(Layoutable.HeightProperty, 46d),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
            Set(TemplatedControl.BackgroundProperty, Dyn("brush.accent")),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(TemplatedControl.PaddingProperty, new Thickness(22, 0, 22, 0)),
            Set(TemplatedControl.ForegroundProperty, Dyn("brush.on.accent")),
            Set(TemplatedControl.FontFamilyProperty, Dyn("font.ui")),
            Set(TemplatedControl.FontSizeProperty, 14.5),
            Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        // Template() crosses into the button's own control template and targets the
        // ContentPresenter named PART_ContentPresenter there. The accent background, foreground
        // and shadow are therefore applied to that template part directly, not only through the
        // Button's own properties. TextElement.Foreground is inherited, so text inside the
        // presenter picks it up.
        Add(Of<Button>().Class("ob-btn-primary").Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter"),
            Set(ContentPresenter.BackgroundProperty, Dyn("brush.accent")),
            Set(TextElement.ForegroundProperty, Dyn("brush.on.accent")),
            Set(ContentPresenter.BoxShadowProperty, BoxShadows.Parse("0 8 20 -8 #80000000")));
        // Any Path inside the primary button is drawn as an outline only: a transparent fill with
        // a 1.8 on-accent stroke and round caps and joins.
        Add(Of<Button>().Class("ob-btn-primary").Descendant().OfType(typeof(ShapePath)),
            Set(Shape.FillProperty, transparent),
            Set(Shape.StrokeProperty, Dyn("brush.on.accent")),
            Set(Shape.StrokeThicknessProperty, 1.8),
            Set(Shape.StrokeLineCapProperty, PenLineCap.Round),
            Set(Shape.StrokeJoinProperty, PenLineJoin.Round));
        // Shares the primary button's height, radius, padding and font, so the two sizes match.
        // Only the background (transparent) and text colour (dimmed ink) differ.
        Add(Of<Button>().Class("ob-btn-ghost"),
            Set(Layoutable.HeightProperty, 46d),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
            Set(TemplatedControl.BackgroundProperty, transparent),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(TemplatedControl.PaddingProperty, new Thickness(22, 0, 22, 0)),
            Set(TemplatedControl.ForegroundProperty, Dyn("brush.ink.dim")),
            Set(TemplatedControl.FontFamilyProperty, Dyn("font.ui")),
            Set(TemplatedControl.FontSizeProperty, 14.5),
            Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        // No height is set here, so the skip button takes its size from its content plus the small
        // (6, 4, 6, 4) padding.
        Add(Of<Button>().Class("ob-skip"),
            Set(TemplatedControl.BackgroundProperty, transparent),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(TemplatedControl.PaddingProperty, new Thickness(6, 4, 6, 4)),
            Set(TemplatedControl.ForegroundProperty, Dyn("brush.ink.dim")),
            Set(TemplatedControl.FontFamilyProperty, Dyn("font.ui")),
            Set(TemplatedControl.FontSizeProperty, 13d));
        // Sets the presenter inside the template to transparent as well, so the background is
        // transparent at the presenter level, not only on the Button itself.
        Add(Of<Button>().Class("ob-skip").Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter"),
            Set(ContentPresenter.BackgroundProperty, transparent));

        // Theme picker
        Add(Of<Button>().Class("ob-theme"),
            Set(TemplatedControl.BackgroundProperty, transparent),
            Set(TemplatedControl.BorderBrushProperty, Dyn("brush.line")),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
            Set(TemplatedControl.PaddingProperty, new Thickness(0)),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        // The selected theme card gets an accent border 2px thick instead of the base 1px line
        // colour. Coming later, it overrides both values.
        Add(Of<Button>().Class("ob-theme").Class("on"),
            Set(TemplatedControl.BorderBrushProperty, Dyn("brush.accent")),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(2)));
        // A 54px-high screen strip at the top of each theme card, padded 7 horizontally and 5
        // vertically.
        Add(Of<Border>().Class("ob-theme-scr"),
            Set(Layoutable.HeightProperty, 54d),
            Set(Border.CornerRadiusProperty, new CornerRadius(6)),
            Set(Border.BackgroundProperty, Dyn("brush.screen")),
            Set(Decorator.PaddingProperty, new Thickness(7, 5, 7, 5)));
        // Text in the sample screen sits at the bottom right, as a result would on the real
        // display.
        Add(Of<Border>().Class("ob-theme-scr").Descendant().OfType(typeof(TextBlock)),
            Set(TextBlock.FontFamilyProperty, Dyn("font.display")),
            Set(TextBlock.FontSizeProperty, 15d),
            Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink")),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Bottom));
        // Each sample key is an 8px-high bar with radius 2. Its width comes from the surrounding
        // layout.
        Add(Of<Border>().Class("ob-theme-key"),
            Set(Layoutable.HeightProperty, 8d),
            Set(Border.CornerRadiusProperty, new CornerRadius(2)),
            Set(Border.BackgroundProperty, Dyn("brush.key")));
        // Sample keys with "acc" use the accent brush instead of the key brush.
        Add(Of<Border>().Class("ob-theme-key").Class("acc"),
            Set(Border.BackgroundProperty, Dyn("brush.accent")));
        // The label strip below the sample uses the surface brush with (13, 9, 13, 9) padding.
        Add(Of<Border>().Class("ob-theme-lbl"),
            Set(Border.BackgroundProperty, Dyn("brush.surface")),
            Set(Decorator.PaddingProperty, new Thickness(13, 9, 13, 9)));
        // Label text is centered vertically inside the padded strip.
        Add(Of<Border>().Class("ob-theme-lbl").Descendant().OfType(typeof(TextBlock)),
            Set(TextBlock.FontFamilyProperty, Dyn("font.ui")),
            Set(TextBlock.FontSizeProperty, 12.5),
            Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink")),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // The check mark Path carrying "ob-theme-ck" is hidden by default. Its stroke style is
        // still defined here, so it draws correctly once shown.
        Add(Of<Button>().Class("ob-theme").Descendant().OfType(typeof(ShapePath)).Class("ob-theme-ck"),
            Set(Shape.FillProperty, transparent),
            Set(Shape.StrokeProperty, Dyn("brush.accent")),
            Set(Shape.StrokeThicknessProperty, 2d),
            Set(Shape.StrokeLineCapProperty, PenLineCap.Round),
            Set(Shape.StrokeJoinProperty, PenLineJoin.Round),
            Set(Visual.IsVisibleProperty, false));
        // The check becomes visible only on a card that also has "on". This depends on being added
        // after the hidden-by-default rule.
        Add(Of<Button>().Class("ob-theme").Class("on").Descendant().OfType(typeof(ShapePath)).Class("ob-theme-ck"),
            Set(Visual.IsVisibleProperty, true));
        // Dimmed 13px label, vertically centered so it lines up with the items beside it.
        Add(Of<TextBlock>().Class("ob-acc-lab"),
            Set(TextBlock.FontFamilyProperty, Dyn("font.ui")),
            Set(TextBlock.FontSizeProperty, 13d),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink.dim")),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        // Mode picker
        Add(Of<Button>().Class("ob-mode"),
            Set(TemplatedControl.BackgroundProperty, Dyn("brush.surface")),
            Set(TemplatedControl.BorderBrushProperty, Dyn("brush.line")),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(13)),
            Set(TemplatedControl.PaddingProperty, new Thickness(15, 13, 15, 13)),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        // Only a selected mode card gets the accent-soft fill and the 1.5 accent border on its
        // template's ContentPresenter. The radius of 13 matches the Button's own corner radius, so
        // the highlight follows the card's outline.
        Add(Of<Button>().Class("ob-mode").Class("on").Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter"),
            Set(ContentPresenter.BackgroundProperty, Dyn("brush.accent.soft")),
            Set(ContentPresenter.BorderBrushProperty, Dyn("brush.accent")),
            Set(ContentPresenter.BorderThicknessProperty, new Thickness(1.5)),
            Set(ContentPresenter.CornerRadiusProperty, new CornerRadius(13)));
        // The 36x36 icon tile inside every mode card; the "on" rule below recolours it.
        Add(Of<Button>().Class("ob-mode").Descendant().OfType(typeof(Border)).Class("ob-mi"),
            Set(Layoutable.WidthProperty, 36d),
            Set(Layoutable.HeightProperty, 36d),
            Set(Border.CornerRadiusProperty, new CornerRadius(10)),
            Set(Border.BackgroundProperty, Dyn("brush.key")),
            Set(Border.BorderBrushProperty, Dyn("brush.line")),
            Set(Border.BorderThicknessProperty, new Thickness(1)));
        // Thickness 0 drops the 1px border, so the tile of the selected card is a solid accent
        // square.
        Add(Of<Button>().Class("ob-mode").Class("on").Descendant().OfType(typeof(Border)).Class("ob-mi"),
            Set(Border.BackgroundProperty, Dyn("brush.accent")),
            Set(Border.BorderThicknessProperty, new Thickness(0)));
        // Paths are matched only inside an "ob-mi" tile inside a mode button, so other Paths in
        // the card, such as the check mark, are not affected. Fill and stroke both use ink, so the
        // icon reads as solid.
        Add(Of<Button>().Class("ob-mode").Descendant().OfType(typeof(Border)).Class("ob-mi").Descendant().OfType(typeof(ShapePath)),
            Set(Shape.FillProperty, Dyn("brush.ink")),
            Set(Shape.StrokeProperty, Dyn("brush.ink")),
            Set(Shape.StrokeLineCapProperty, PenLineCap.Round),
            Set(Shape.StrokeJoinProperty, PenLineJoin.Round));
        // In a selected card, icon fill and stroke switch to on-accent to contrast with the accent
        // tile.
        Add(Of<Button>().Class("ob-mode").Class("on").Descendant().OfType(typeof(Border)).Class("ob-mi").Descendant().OfType(typeof(ShapePath)),
            Set(Shape.FillProperty, Dyn("brush.on.accent")),
            Set(Shape.StrokeProperty, Dyn("brush.on.accent")));
        // The mode title is 13.5 semibold in full ink. The description below is smaller and
        // dimmed.
        Add(Of<Button>().Class("ob-mode").Descendant().OfType(typeof(TextBlock)).Class("ob-mt-t"),
            Set(TextBlock.FontFamilyProperty, Dyn("font.ui")),
            Set(TextBlock.FontSizeProperty, 13.5),
            Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink")));
        // The 1px top margin leaves a small gap between the description and the title above it.
        Add(Of<Button>().Class("ob-mode").Descendant().OfType(typeof(TextBlock)).Class("ob-mt-ds"),
            Set(TextBlock.FontFamilyProperty, Dyn("font.ui")),
            Set(TextBlock.FontSizeProperty, 11.5),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink.dim")),
            Set(Layoutable.MarginProperty, new Thickness(0, 1, 0, 0)));
        // The 20x20 check box starts empty: a transparent background with a 1.5 line-coloured
        // border.
        Add(Of<Button>().Class("ob-mode").Descendant().OfType(typeof(Border)).Class("ob-chk"),
            Set(Layoutable.WidthProperty, 20d),
            Set(Layoutable.HeightProperty, 20d),
            Set(Border.CornerRadiusProperty, new CornerRadius(6)),
            Set(Border.BackgroundProperty, transparent),
            Set(Border.BorderBrushProperty, Dyn("brush.line")),
            Set(Border.BorderThicknessProperty, new Thickness(1.5)));
        // When selected, the box is filled with accent and its border is removed.
        Add(Of<Button>().Class("ob-mode").Class("on").Descendant().OfType(typeof(Border)).Class("ob-chk"),
            Set(Border.BackgroundProperty, Dyn("brush.accent")),
            Set(Border.BorderThicknessProperty, new Thickness(0)));
        // The tick inside the box is hidden unless the card is selected. Its stroke is on-accent
        // so it shows against the filled box.
        Add(Of<Button>().Class("ob-mode").Descendant().OfType(typeof(Border)).Class("ob-chk").Descendant().OfType(typeof(ShapePath)),
            Set(Shape.FillProperty, transparent),
            Set(Shape.StrokeProperty, Dyn("brush.on.accent")),
            Set(Shape.StrokeThicknessProperty, 2d),
            Set(Shape.StrokeLineCapProperty, PenLineCap.Round),
            Set(Shape.StrokeJoinProperty, PenLineJoin.Round),
            Set(Visual.IsVisibleProperty, false));
        // Shows the tick for selected cards; it must stay after the rule at 303 to win.
        Add(Of<Button>().Class("ob-mode").Class("on").Descendant().OfType(typeof(Border)).Class("ob-chk").Descendant().OfType(typeof(ShapePath)),
            Set(Visual.IsVisibleProperty, true));

        // Form labels, ready mark and summary
        Add(Of<TextBlock>().Class("ob-fl"),
            Set(TextBlock.FontFamilyProperty, Dyn("font.ui")),
            Set(TextBlock.FontSizeProperty, 13.5),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink")),
            Set(Layoutable.WidthProperty, 150d),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // A 52x52 tile with radius 14, tinted accent-soft with the operator border colour.
        Add(Of<Border>().Class("ob-ready-mark"),
            Set(Layoutable.WidthProperty, 52d),
            Set(Layoutable.HeightProperty, 52d),
            Set(Border.CornerRadiusProperty, new CornerRadius(14)),
            Set(Border.BackgroundProperty, Dyn("brush.accent.soft")),
            Set(Border.BorderBrushProperty, Dyn("brush.op.border")),
            Set(Border.BorderThicknessProperty, new Thickness(1)));
        // The mark's Path is drawn as a 2.4 accent stroke with no fill.
        Add(Of<Border>().Class("ob-ready-mark").Descendant().OfType(typeof(ShapePath)),
            Set(Shape.FillProperty, transparent),
            Set(Shape.StrokeProperty, Dyn("brush.accent")),
            Set(Shape.StrokeThicknessProperty, 2.4),
            Set(Shape.StrokeLineCapProperty, PenLineCap.Round),
            Set(Shape.StrokeJoinProperty, PenLineJoin.Round));
        // The summary sets no background or padding itself; the rows inside supply the padding and
        // the dividers between them.
        Add(Of<Border>().Class("ob-summary"),
            Set(Border.CornerRadiusProperty, new CornerRadius(13)),
            Set(Border.BorderBrushProperty, Dyn("brush.line")),
            Set(Border.BorderThicknessProperty, new Thickness(1)));
        // Each row draws only a 1px top border, so consecutive rows are separated by single lines.
        Add(Of<Border>().Class("ob-srow"),
            Set(Border.BorderBrushProperty, Dyn("brush.line")),
            Set(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
            Set(Decorator.PaddingProperty, new Thickness(16, 13, 16, 13)));
        // A row also marked "first" loses that top line, so no divider sits directly under the
        // summary's own border.
        Add(Of<Border>().Class("ob-srow").Class("first"),
            Set(Border.BorderThicknessProperty, new Thickness(0)));
        // Row keys (class "sk") are dimmed 13px text, centered vertically within the row.
        Add(Of<Border>().Class("ob-srow").Descendant().OfType(typeof(TextBlock)).Class("sk"),
            Set(TextBlock.FontFamilyProperty, Dyn("font.ui")),
            Set(TextBlock.FontSizeProperty, 13d),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink.dim")),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // Row values (class "sv") are right-aligned and wrap, so a long value breaks onto more
        // lines instead of running past the row's edge.
        Add(Of<Border>().Class("ob-srow").Descendant().OfType(typeof(TextBlock)).Class("sv"),
            Set(TextBlock.FontFamilyProperty, Dyn("font.ui")),
            Set(TextBlock.FontSizeProperty, 13d),
            Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Set(TextBlock.ForegroundProperty, Dyn("brush.ink")),
            Set(TextBlock.TextAlignmentProperty, TextAlignment.Right),
            Set(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
    }
}
