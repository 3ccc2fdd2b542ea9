/*
 * Builds the app's shared look for segmented buttons, stat toggles, pill switches, dropdowns,
 * chips, pills, accent swatches, window tabs and mode chips by appending Avalonia styles to the
 * `Styles` collection it is given. Most colors and fonts come from keyed dynamic resources, so
 * they are looked up from resources at runtime rather than fixed here. Styles are added in a
 * deliberate order. When two added styles match the same control and set the same property, the
 * later one wins. State styles (`on`, `active`, `:checked`, `:pointerover`, `:disabled`) therefore
 * always follow the base style they override.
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

namespace CompiledAvaloniaXaml;

public partial class AuthoringStylesPopulator
{
    /// <summary>
    /// Wraps a resource key in a new dynamic resource lookup for each setter. The brush or font is
    /// resolved from the resources visible to the styled control, and it follows later changes to
    /// that resource.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Appends all styles to `styles` in the order written. Nothing here checks for entries that
    /// are already present, so calling it twice on the same collection adds a second identical set.
    /// </summary>
    public static void PopulateChipStyles(IServiceProvider serviceProvider, Styles styles)
    {
        // A rounded container with 3 units of padding on every side. The selected segment's
        // lighter surface then shows inset from the group edge.
        styles.Add(new Style(x => x.OfType<Border>().Class("segment-group"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("brush.key")),
                new Setter(Decorator.PaddingProperty, new Thickness(3, 3, 3, 3)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10, 10, 10, 10)),
            }
        });

        // Base look shared by the three segment-like button kinds. The background is ARGB
        // `0x00FFFFFF`, whose alpha byte of zero makes it fully transparent. Unselected segments
        // therefore show the group's background through them.
        styles.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("segment"),
            x.OfType<ToggleButton>().Class("segment"),
            x.OfType<Button>().Class("stat-seg")))
        {
            // These apply to every matching button regardless of state. The selected-state styles
            // below override only background, foreground and weight, so thickness, radius and font
            // family carry through.
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.ForegroundProperty, Resource("brush.ink.dim")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)),
                new Setter(TemplatedControl.FontFamilyProperty, Resource("font.ui")),
            }
        });

        // Plain Buttons mark selection with the `on` class, which surrounding code must add and
        // remove. ToggleButtons use the `:checked` pseudoclass, which Avalonia sets itself when
        // the button toggles.
        styles.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("segment").Class("on"),
            x.OfType<ToggleButton>().Class("segment").Class(":checked"),
            x.OfType<Button>().Class("stat-seg").Class("on")))
        {
            // Added after the transparent base, so a selected segment gets `brush.surface`
            // instead. Both styles match it, and the later one takes priority.
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("brush.surface")),
            }
        });

        // Sizing for `segment` only. `stat-seg` gets its own tighter padding and smaller font
        // further down.
        styles.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("segment"),
            x.OfType<ToggleButton>().Class("segment")))
        {
            // A `segment` that is also selected gets this Medium weight first. The style that
            // follows then lifts it to SemiBold.
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 6, 14, 6)),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
            }
        });

        // Selected segments switch from dimmed ink to full ink and SemiBold. This ordering puts it
        // after the sizing style it partly overrides.
        styles.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("segment").Class("on"),
            x.OfType<ToggleButton>().Class("segment").Class(":checked")))
        {
            // For example, a checked `segment` ToggleButton matches both this style and the one
            // before it. Its weight resolves to SemiBold because this style is later.
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("brush.ink")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            }
        });

        // The shadow is put on the template's `PART_ContentPresenter` rather than on the button.
        // In the shadow string, the offsets are x 0 and y 1, the blur is 3 and the spread is 0,
        // which gives a faint drop below the selected segment. If a template has no presenter with
        // that name and type, this style matches nothing.
        styles.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("segment").Class("on").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            x.OfType<ToggleButton>().Class("segment").Class(":checked").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")))
        {
            // The color `#1A000000` is black at low alpha. The shadow only darkens what lies under
            // the segment's lower edge.
            Setters =
            {
                new Setter(ContentPresenter.BoxShadowProperty, BoxShadows.Parse("0 1 3 0 #1A000000")),
            }
        });

        // `stat-seg` buttons are narrower than `segment` buttons: padding 13×6 versus 14×6, font
        // size 12.5 versus 13. They always use SemiBold. `MinWidth` 46 keeps short labels from
        // producing tiny buttons.
        styles.Add(new Style(x => x.OfType<Button>().Class("stat-seg"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(13, 6, 13, 6)),
                new Setter(Layoutable.MinWidthProperty, 46d),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            }
        });

        // Selected stat segments use the accent color instead of the dimmed ink from the shared
        // base. They get the surface background from the shared selected style above.
        styles.Add(new Style(x => x.OfType<Button>().Class("stat-seg").Class("on"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("brush.accent")),
            }
        });

        // Width and `MinWidth` are both 44, which fixes the switch's width. `MinHeight` 0 lets the
        // explicit height of 32 apply without a larger minimum interfering. The empty on and off
        // contents leave no label text beside the track.
        styles.Add(new Style(x => x.OfType<ToggleSwitch>().Class("pill-switch"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 44d),
                new Setter(Layoutable.MinWidthProperty, 44d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                new Setter(ToggleSwitch.OnContentProperty, ""),
                new Setter(ToggleSwitch.OffContentProperty, ""),
            }
        });

        // Gives the outer track a height of 26 and a corner radius of 13, which is half the
        // height. Both ends become full semicircles. It is vertically centered inside the 32-unit
        // control, which leaves 3 units above and below.
        styles.Add(new Style(x => x.OfType<ToggleSwitch>().Class("pill-switch").Template().OfType<Border>().Name("OuterBorder"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("brush.line")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(13, 13, 13, 13)),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(Layoutable.WidthProperty, 44d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // Uses the same 44×26 size and radius as `OuterBorder`, so the two named parts line up
        // exactly. Unchecked, both show `brush.line`.
        styles.Add(new Style(x => x.OfType<ToggleSwitch>().Class("pill-switch").Template().OfType<Border>().Name("SwitchKnobBounds"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("brush.line")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(13, 13, 13, 13)),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(Layoutable.WidthProperty, 44d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // Both knob ellipses get the surface fill, so the knob looks the same whichever of the two
        // the template is showing.
        styles.Add(new Style(x => Selectors.Or(
            x.OfType<ToggleSwitch>().Class("pill-switch").Template().OfType<Ellipse>().Name("SwitchKnobOff"),
            x.OfType<ToggleSwitch>().Class("pill-switch").Template().OfType<Ellipse>().Name("SwitchKnobOn")))
        {
            Setters =
            {
                new Setter(Shape.FillProperty, Resource("brush.surface")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // When the switch is checked, only this named Border changes to the accent brush.
        // `OuterBorder` keeps `brush.line`.
        styles.Add(new Style(x => x.OfType<ToggleSwitch>().Class("pill-switch").Class(":checked").Template().OfType<Border>().Name("SwitchKnobBounds"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("brush.accent")),
            }
        });

        // Matches a knob named either as an Ellipse `SwitchKnob` or as a Panel `PART_SwitchKnob`.
        // Whichever of these the template contains is sized, and a name that is absent simply
        // matches nothing.
        styles.Add(new Style(x => Selectors.Or(
            x.OfType<ToggleSwitch>().Class("pill-switch").Template().OfType<Ellipse>().Name("SwitchKnob"),
            x.OfType<ToggleSwitch>().Class("pill-switch").Template().OfType<Panel>().Name("PART_SwitchKnob")))
        {
            // A 20×20 knob centered in the 26-unit track leaves (26 − 20) / 2 = 3 units above and
            // below it.
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 20d),
                new Setter(Layoutable.HeightProperty, 20d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // Height and `MinHeight` are both 38, which fixes the field height. Centered content keeps
        // the 13-size text vertically aligned within it.
        styles.Add(new Style(x => x.OfType<ComboBox>().Class("dropdown-field"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("brush.key")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("brush.ink")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("brush.line")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10, 10, 10, 10)),
                new Setter(Layoutable.HeightProperty, 38d),
                new Setter(Layoutable.MinHeightProperty, 38d),
                new Setter(TemplatedControl.FontFamilyProperty, Resource("font.ui")),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(ComboBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // A radius of 20 is more than half the height of a chip with 5 units of vertical padding
        // around 12.5-size text, so the ends render fully rounded. The same padding and radius are
        // repeated for the Button variant below.
        styles.Add(new Style(x => x.OfType<Border>().Class("chip"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("brush.key")),
                new Setter(Border.BorderBrushProperty, Resource("brush.line")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(20, 20, 20, 20)),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 5, 12, 5)),
            }
        });

        // Selected Border chips swap only background and border brush. Thickness, radius and
        // padding come from the base chip style above.
        styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("on"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("brush.accent.soft")),
                new Setter(Border.BorderBrushProperty, Resource("brush.op.border")),
            }
        });

        // `Child()` matches only a TextBlock that is the Border's direct logical child. Text
        // nested deeper, for example inside a panel within the chip, is not styled by this or the
        // next rule.
        styles.Add(new Style(x => x.OfType<Border>().Class("chip").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("font.ui")),
                new Setter(TextBlock.FontSizeProperty, 12.5),
                new Setter(TextBlock.ForegroundProperty, Resource("brush.ink.dim")),
            }
        });

        // Placed after the unselected text style, so a direct TextBlock child of a selected chip
        // gets the accent foreground. Both styles match such a child, and this one is added later.
        styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("on").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("brush.accent")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            }
        });

        // The clickable counterpart of the Border chip, with the same metrics, brushes and font.
        // Buttons and Borders styled as chips look alike.
        styles.Add(new Style(x => x.OfType<Button>().Class("chip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("brush.key")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("brush.ink.dim")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("brush.line")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(20, 20, 20, 20)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 5, 12, 5)),
                new Setter(TemplatedControl.FontFamilyProperty, Resource("font.ui")),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // Hover is styled on the template's `PART_ContentPresenter` rather than on the Button's
        // Background. This way it competes with any theme style aimed at that same presenter.
        styles.Add(new Style(x => x.OfType<Button>().Class("chip").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("brush.key.hover")),
            }
        });

        // Selected chip buttons take the accent-soft background, accent foreground, accent-tinted
        // border and SemiBold weight. This overrides every matching property of the base chip
        // Button style.
        styles.Add(new Style(x => x.OfType<Button>().Class("chip").Class("on"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("brush.accent.soft")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("brush.accent")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("brush.op.border")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            }
        });

        // A hovered selected chip matches both this rule and the plain hover rule above. This one
        // is added later, so its presenter stays `brush.accent.soft` rather than switching to
        // `brush.key.hover`.
        styles.Add(new Style(x => x.OfType<Button>().Class("chip").Class("on").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("brush.accent.soft")),
            }
        });

        // Unlike chips, an `sd-pill` always uses the accent look, with no separate selected class.
        // Its vertical padding is 6 instead of 5, and its font size is 12.
        styles.Add(new Style(x => x.OfType<Button>().Class("sd-pill"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("brush.accent.soft")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("brush.accent")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("brush.op.border")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(20, 20, 20, 20)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6, 12, 6)),
                new Setter(TemplatedControl.FontFamilyProperty, Resource("font.ui")),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // Pins the presenter background to the same brush as the button background. The look does
        // not depend on how a theme template paints the presenter.
        styles.Add(new Style(x => x.OfType<Button>().Class("sd-pill").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("brush.accent.soft")),
            }
        });

        // Hovering keeps the accent-soft background and sets the presenter's text foreground to
        // accent. Hover makes no visible change to the pill.
        styles.Add(new Style(x => x.OfType<Button>().Class("sd-pill").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("brush.accent.soft")),
                new Setter(TextElement.ForegroundProperty, Resource("brush.accent")),
            }
        });

        // Opacity on the Button dims the whole control, including its template and content, to 45
        // percent. The color rules below do not need a separate disabled palette.
        styles.Add(new Style(x => x.OfType<Button>().Class("sd-pill").Class(":disabled"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.45),
            }
        });

        // The disabled pill keeps its accent-soft presenter background, so only the opacity above
        // marks it as disabled.
        styles.Add(new Style(x => x.OfType<Button>().Class("sd-pill").Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("brush.accent.soft")),
            }
        });

        // A 28×28 Border with a corner radius of 14, exactly half its size, is drawn as a circle.
        styles.Add(new Style(x => x.OfType<Border>().Class("accent-swatch"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 28d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(14, 14, 14, 14)),
            }
        });

        // Two zero-offset, zero-blur shadows with spreads 2 and 4 draw rings around the circle.
        // The larger spread reaches 2 units beyond the smaller one, so two bands of color outline
        // the selected swatch.
        styles.Add(new Style(x => x.OfType<Border>().Class("accent-swatch").Class("on"))
        {
            Setters =
            {
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 0 2 #FFFFFFFF, 0 0 0 4 #80808080")),
            }
        });

        // Transparent, borderless tabs with the content centered both ways. The background uses
        // the same fully transparent ARGB value as the segment base.
        styles.Add(new Style(x => x.OfType<Button>().Class("win-tab"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.ForegroundProperty, Resource("brush.ink.dim")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(13, 6, 13, 6)),
                new Setter(TemplatedControl.FontFamilyProperty, Resource("font.ui")),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            }
        });

        // Hovered inactive tabs color the template presenter with `brush.key.press`.
        styles.Add(new Style(x => x.OfType<Button>().Class("win-tab").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("brush.key.press")),
            }
        });

        // The active tab uses the `active` class, not `on`, and this must be kept in sync by
        // surrounding code. It changes text to accent and SemiBold.
        styles.Add(new Style(x => x.OfType<Button>().Class("win-tab").Class("active"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("brush.accent")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            }
        });

        // Gives the active tab's presenter the accent-soft fill, whether or not it is hovered.
        styles.Add(new Style(x => x.OfType<Button>().Class("win-tab").Class("active").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("brush.accent.soft")),
            }
        });

        // An active tab under the pointer matches this rule, the `active` rule and the hover rule.
        // This one is added last, so the fill stays `brush.accent.soft` instead of
        // `brush.key.press`.
        styles.Add(new Style(x => x.OfType<Button>().Class("win-tab").Class("active").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("brush.accent.soft")),
            }
        });

        // A smaller, tighter badge than `chip`, with radius 9, padding 9×3 and no border.
        styles.Add(new Style(x => x.OfType<Border>().Class("mode-chip"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("brush.key")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(9, 9, 9, 9)),
                new Setter(Decorator.PaddingProperty, new Thickness(9, 3, 9, 3)),
            }
        });

        // Only the background changes when selected. The text color is handled by the child rule
        // at the end.
        styles.Add(new Style(x => x.OfType<Border>().Class("mode-chip").Class("on"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("brush.accent.soft")),
            }
        });

        // Applies to direct TextBlock children only, like the chip text rule. The font size is
        // 11.5, a step smaller than chip text.
        styles.Add(new Style(x => x.OfType<Border>().Class("mode-chip").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("font.ui")),
                new Setter(TextBlock.FontSizeProperty, 11.5),
                new Setter(TextBlock.ForegroundProperty, Resource("brush.ink.dim")),
            }
        });

        // Added after the plain mode-chip text style, so a selected mode chip's direct TextBlock
        // gets the accent color and SemiBold weight.
        styles.Add(new Style(x => x.OfType<Border>().Class("mode-chip").Class("on").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("brush.accent")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            }
        });
    }
}
