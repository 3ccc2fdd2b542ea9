/*
 * Fills the given Styles collection with the look of the recursion view, where each rule pairs a
 * control type plus class selector with a list of setters. Three local helpers build the rules:
 * Rule wraps a selector and its setters in a Style, Set stores a fixed value, and Resource binds a
 * property to a resource key through DynamicResourceExtension. Rules go into the collection in the
 * order written. Every refining rule (state, hue or selection) comes after the base rule it
 * overrides, which decides the result where several matching rules set the same property.
 */
#nullable enable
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

namespace CompiledAvaloniaXaml {
    public partial class AuthoringStylesPopulator {
        /// <summary>
        /// Appends rules to rootInstance and returns nothing. Nothing is cleared first, so a second
        /// call would add every rule again next to the existing ones.
        /// </summary>
        public static void PopulateRecursionStyles(IServiceProvider prov, Styles rootInstance) {
            // The selector function receives the start of the chain and returns the finished
            // selector, so each call site reads as a plain selector expression. Setters are added
            // in the order they are passed.
            static Style Rule(Func<Selector?, Selector> selector, params SetterBase[] setters) {
                var style = new Style(selector);
                foreach (var setter in setters) {
                    style.Add(setter);
                }
                return style;
            }

            // Sets a literal value. Thickness arguments run left, top, right, bottom, and
            // CornerRadius arguments run top-left, top-right, bottom-right, bottom-left, which the
            // rules below rely on.
            static Setter Set(AvaloniaProperty property, object value) => new Setter(property, value);

            // Passes a DynamicResourceExtension instead of a resolved value, so the brush or font
            // is looked up from the styled control's resource scope when the style applies. It
            // then follows later changes to whatever is stored under that key.
            static Setter Resource(AvaloniaProperty property, string key) =>
                new Setter(property, new DynamicResourceExtension(key));

            // Builds a new immutable transparent brush on each call. The rules use it to blank out
            // backgrounds that are otherwise filled.
            static ImmutableSolidColorBrush Transparent() => new ImmutableSolidColorBrush(Colors.Transparent);

            // Maps the plain hue classes on text to series brushes 1, 2 and 3. The same mapping is
            // repeated below for bars, tokens and headers, so one series keeps one colour
            // throughout the view.
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("hueA"),
                Resource(TextBlock.ForegroundProperty, "brush.plot.series.1")));
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("hueB"),
                Resource(TextBlock.ForegroundProperty, "brush.plot.series.2")));
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("hueC"),
                Resource(TextBlock.ForegroundProperty, "brush.plot.series.3")));

            // Card frame for one recursion slot with a 1-pixel outline and radius 16. Zero padding
            // lets content such as the rec-bar strip reach the rounded edge, and the margin of
            // (0,0,0,10) leaves 10 pixels only below each card.
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-slot"),
                Resource(Border.BackgroundProperty, "brush.screen"),
                Resource(Border.BorderBrushProperty, "brush.line"),
                Set(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(16, 16, 16, 16)),
                Set(Decorator.PaddingProperty, new Thickness(0, 0, 0, 0)),
                Set(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10))));

            // Left-edge strip 3 pixels wide. CornerRadius (16,0,0,16) rounds only the two left
            // corners, to the same 16 as rec-slot, so the strip follows the card's outline. The
            // base rule gives no background, so the strip stays invisible unless a hue rule below
            // applies.
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-bar"),
                Set(Layoutable.WidthProperty, 3d),
                Set(Border.CornerRadiusProperty, new CornerRadius(16, 0, 0, 16))));
            // Needs rec-bar and the hue class together on a Border. The plain hue rules above
            // match only TextBlock, so a Border with hueA alone gets no colour.
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-bar").Class("hueA"),
                Resource(Border.BackgroundProperty, "brush.plot.series.1")));
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-bar").Class("hueB"),
                Resource(Border.BackgroundProperty, "brush.plot.series.2")));
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-bar").Class("hueC"),
                Resource(Border.BackgroundProperty, "brush.plot.series.3")));

            // A 24 by 24 square with radius 7. Seven stays below half the side (12), so the badge
            // shows as a rounded square rather than a circle.
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-badge"),
                Set(Layoutable.WidthProperty, 24d),
                Set(Layoutable.HeightProperty, 24d),
                Set(Border.CornerRadiusProperty, new CornerRadius(7, 7, 7, 7)),
                Resource(Border.BackgroundProperty, "brush.surface"),
                Resource(Border.BorderBrushProperty, "brush.line"),
                Set(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1))));

            // Centred both ways inside its badge, so the 15-point italic letter sits in the middle
            // of the 24-pixel square whatever the glyph width.
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("rec-badge-letter"),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Resource(TextBlock.FontFamilyProperty, "font.display"),
                Set(TextBlock.FontStyleProperty, FontStyle.Italic),
                Set(TextBlock.FontSizeProperty, 15d),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold)));

            // Main formula input. MinHeight 46, less vertical padding 8 + 8 and border 1 + 1,
            // leaves at least 28 pixels for the 19-point text, which the last setter centres
            // vertically.
            rootInstance.Add(Rule(x => x.OfType<TextBox>().Class("rec-formula"),
                Resource(TemplatedControl.FontFamilyProperty, "font.display"),
                Set(TemplatedControl.FontSizeProperty, 19d),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink"),
                Resource(TemplatedControl.BackgroundProperty, "brush.surface"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.line"),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10, 10, 10, 10)),
                Set(TemplatedControl.PaddingProperty, new Thickness(10, 8, 10, 8)),
                Set(Layoutable.MinHeightProperty, 46d),
                Set(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
            // Applies only while the box holds the :focus pseudo-class. Because it follows the
            // base rule, its accent border replaces brush.line, and the base brush returns when
            // focus leaves.
            rootInstance.Add(Rule(x => x.OfType<TextBox>().Class("rec-formula").Class(":focus"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.accent")));

            // Left-hand label beside a formula, dimmer and slightly smaller (17 against 19) than
            // the input it accompanies.
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("rec-lhs"),
                Resource(TextBlock.FontFamilyProperty, "font.display"),
                Set(TextBlock.FontSizeProperty, 17d),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

            // Base look for clickable formula tokens. The op and hue rules after it change only
            // Foreground and leave shape and spacing from here.
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-token"),
                Resource(TemplatedControl.BackgroundProperty, "brush.surface"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.line"),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)),
                Set(TemplatedControl.PaddingProperty, new Thickness(9, 5, 9, 5)),
                Resource(TemplatedControl.FontFamilyProperty, "font.display"),
                Set(TemplatedControl.FontSizeProperty, 13d),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink")));
            // Reaches into the button's template and colours the part named PART_ContentPresenter,
            // not the Button's own Background. It has an effect only if the template contains a
            // ContentPresenter with that name.
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-token").Class(":pointerover")
                    .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Resource(ContentPresenter.BackgroundProperty, "brush.key.press")));
            // Operator tokens switch to the accent colour. A token carrying both op and a hue
            // class takes the hue colour, because the hue rules are added later.
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-token").Class("op"),
                Resource(TemplatedControl.ForegroundProperty, "brush.accent")));
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-token").Class("hueA"),
                Resource(TemplatedControl.ForegroundProperty, "brush.plot.series.1")));
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-token").Class("hueB"),
                Resource(TemplatedControl.ForegroundProperty, "brush.plot.series.2")));
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-token").Class("hueC"),
                Resource(TemplatedControl.ForegroundProperty, "brush.plot.series.3")));

            // Fixed 70 by 34 box for a seed value. Vertical padding is zero and content is
            // centred, so the 15-point text fits the 34-pixel height without being clipped by
            // padding.
            rootInstance.Add(Rule(x => x.OfType<TextBox>().Class("rec-seed"),
                Set(Layoutable.WidthProperty, 70d),
                Set(Layoutable.HeightProperty, 34d),
                Set(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)),
                Resource(TemplatedControl.FontFamilyProperty, "font.display"),
                Set(TemplatedControl.FontSizeProperty, 15d),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink"),
                Resource(TemplatedControl.BackgroundProperty, "brush.surface"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.line"),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)),
                Set(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
            // Same focus treatment as rec-formula: an accent border only while the box is focused.
            rootInstance.Add(Rule(x => x.OfType<TextBox>().Class("rec-seed").Class(":focus"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.accent")));

            // Borderless, transparent icon button with 4 pixels of hit padding on each side. It
            // shows dim until hovered.
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-remove"),
                Set(TemplatedControl.BackgroundProperty, Transparent()),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                Set(TemplatedControl.PaddingProperty, new Thickness(4, 4, 4, 4)),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink.dim")));
            // On hover the foreground turns to the negative colour, set on the button itself
            // rather than on the template presenter.
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-remove").Class(":pointerover"),
                Resource(TemplatedControl.ForegroundProperty, "brush.semantic.negative")));

            // Full-width add button with centred content. It has a 1.4-pixel accent-style outline
            // and no fill, so the outline and accent text carry its look.
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-add"),
                Set(TemplatedControl.BackgroundProperty, Transparent()),
                Resource(TemplatedControl.BorderBrushProperty, "brush.op.border"),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1.4, 1.4, 1.4, 1.4)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(12, 12, 12, 12)),
                Set(TemplatedControl.PaddingProperty, new Thickness(12, 11, 12, 11)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Resource(TemplatedControl.FontFamilyProperty, "font.ui"),
                Set(TemplatedControl.FontSizeProperty, 13d),
                Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                Resource(TemplatedControl.ForegroundProperty, "brush.accent")));
            // Opacity 0.45 scales the whole button, including border and text, while it holds the
            // :disabled pseudo-class.
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-add").Class(":disabled"),
                Set(Visual.OpacityProperty, 0.45)));

            // Table header text in brush.ink. This rule comes after the plain TextBlock hue rules,
            // so a header with hueA would fall back to ink. That is why the compound header hue
            // rules follow.
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("rec-th"),
                Resource(TextBlock.FontFamilyProperty, "font.ui"),
                Set(TextBlock.FontSizeProperty, 12.5),
                Set(TextBlock.FontWeightProperty, FontWeight.Bold),
                Resource(TextBlock.ForegroundProperty, "brush.ink")));
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("rec-th").Class("hueA"),
                Resource(TextBlock.ForegroundProperty, "brush.plot.series.1")));
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("rec-th").Class("hueB"),
                Resource(TextBlock.ForegroundProperty, "brush.plot.series.2")));
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("rec-th").Class("hueC"),
                Resource(TextBlock.ForegroundProperty, "brush.plot.series.3")));
            // The sigma column header is dimmed and italic instead of taking a series colour.
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("rec-th").Class("sigma"),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim"),
                Set(TextBlock.FontStyleProperty, FontStyle.Italic)));

            // Small monospace subtitle under a header, 9.5 points against the header's 12.5.
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("rec-th-sub"),
                Resource(TextBlock.FontFamilyProperty, "font.mono"),
                Set(TextBlock.FontSizeProperty, 9.5),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim")));

            // Numeric cell, right-aligned with a 10-pixel right margin so digits line up with a
            // gap before the next column.
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("rec-cell"),
                Resource(TextBlock.FontFamilyProperty, "font.display"),
                Set(TextBlock.FontSizeProperty, 14.5),
                Resource(TextBlock.ForegroundProperty, "brush.ink"),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Set(Layoutable.MarginProperty, new Thickness(0, 0, 10, 0))));
            // Sigma cells dim and italicise. If a cell has both sigma and neg, the neg rule added
            // after it wins the foreground while the italic from sigma stays.
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("rec-cell").Class("sigma"),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim"),
                Set(TextBlock.FontStyleProperty, FontStyle.Italic)));
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("rec-cell").Class("neg"),
                Resource(TextBlock.ForegroundProperty, "brush.semantic.negative")));

            // Centred monospace index cell, dimmer and smaller than the value cells.
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("rec-ncell"),
                Resource(TextBlock.FontFamilyProperty, "font.mono"),
                Set(TextBlock.FontSizeProperty, 12d),
                Resource(TextBlock.ForegroundProperty, "brush.ink.dim"),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

            // Row separator: only the bottom edge gets a 1-pixel line. MinHeight 38 keeps rows
            // even when their cells are short.
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-row"),
                Set(Border.BackgroundProperty, Transparent()),
                Resource(Border.BorderBrushProperty, "brush.line"),
                Set(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                Set(Layoutable.MinHeightProperty, 38d)));
            // Selected row fill. The descendant rules after it recolour what sits inside the row.
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-row").Class("sel"),
                Resource(Border.BackgroundProperty, "brush.accent.soft")));
            // Descendant matches at any depth under a selected row, so cells nested inside panels
            // still pick up the accent. Coming after the rec-cell rules, it overrides their ink,
            // dim and negative foregrounds.
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-row").Class("sel")
                    .Descendant().OfType<TextBlock>().Class("rec-cell"),
                Resource(TextBlock.ForegroundProperty, "brush.accent")));
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-row").Class("sel")
                    .Descendant().OfType<TextBlock>().Class("rec-ncell"),
                Resource(TextBlock.ForegroundProperty, "brush.accent")));
            // Rows marked limit share the selected fill but have no descendant rules, so their
            // text keeps its usual colours.
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-row").Class("limit"),
                Resource(Border.BackgroundProperty, "brush.accent.soft")));

            // A 2-pixel edge marker that is transparent by default. It becomes visible only
            // through the selected-row descendant rule below.
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-rowedge"),
                Set(Layoutable.WidthProperty, 2d),
                Set(Border.BackgroundProperty, Transparent())));
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-row").Class("sel")
                    .Descendant().OfType<Border>().Class("rec-rowedge"),
                Resource(Border.BackgroundProperty, "brush.accent")));

            // Strips the button look so a whole row can be clicked. Zero padding and stretched
            // content let the row content fill the button edge to edge.
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-rowbtn"),
                Set(TemplatedControl.BackgroundProperty, Transparent()),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                Set(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)));
            // Clears the template presenter's background so the row shows no button fill at rest.
            // The hover rule after it, being later and more specific in state, supplies the
            // pressed colour instead.
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-rowbtn")
                    .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, Transparent())));
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-rowbtn").Class(":pointerover")
                    .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Resource(ContentPresenter.BackgroundProperty, "brush.key.press")));

            // Shared shape for the result card. Colours come only from the converged, diverged and
            // oscillating rules, so a card with none of those classes gets a 1-pixel border but no
            // brush from this collection.
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-verdict"),
                Set(Border.CornerRadiusProperty, new CornerRadius(14, 14, 14, 14)),
                Set(Decorator.PaddingProperty, new Thickness(16, 14, 16, 14)),
                Set(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1))));
            // Converged results use the soft accent fill with the op border, standing apart from
            // the neutral diverged and oscillating cards.
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-verdict").Class("converged"),
                Resource(Border.BackgroundProperty, "brush.accent.soft"),
                Resource(Border.BorderBrushProperty, "brush.op.border")));
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-verdict").Class("diverged"),
                Resource(Border.BackgroundProperty, "brush.screen"),
                Resource(Border.BorderBrushProperty, "brush.line")));
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-verdict").Class("oscillating"),
                Resource(Border.BackgroundProperty, "brush.surface"),
                Resource(Border.BorderBrushProperty, "brush.line")));

            // Large 34-point bold accent text for the limit value shown inside the verdict card.
            rootInstance.Add(Rule(x => x.OfType<TextBlock>().Class("rec-verdict-limit"),
                Resource(TextBlock.FontFamilyProperty, "font.display"),
                Set(TextBlock.FontSizeProperty, 34d),
                Set(TextBlock.FontWeightProperty, FontWeight.Bold),
                Resource(TextBlock.ForegroundProperty, "brush.accent")));

            // 32 by 32 transport button with zero padding, so its icon is centred by the content
            // alignment setters alone.
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-tp"),
                Resource(TemplatedControl.BackgroundProperty, "brush.surface"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.line"),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)),
                Set(Layoutable.WidthProperty, 32d),
                Set(Layoutable.HeightProperty, 32d),
                Set(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                Resource(TemplatedControl.ForegroundProperty, "brush.ink")));
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-tp").Class(":pointerover")
                    .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Resource(ContentPresenter.BackgroundProperty, "brush.key.press")));
            // The play variant inverts the colours: accent fill and border with surface-coloured
            // content. Its hover colour still comes from the presenter rule above, which targets
            // the template part rather than the Button.
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-tp").Class("play"),
                Resource(TemplatedControl.BackgroundProperty, "brush.accent"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.accent"),
                Resource(TemplatedControl.ForegroundProperty, "brush.surface")));

            // Small floating label card using the same 9,5 padding and radius 8 as the tokens, so
            // the two read alike.
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-floatcard"),
                Resource(Border.BackgroundProperty, "brush.surface"),
                Resource(Border.BorderBrushProperty, "brush.line"),
                Set(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)),
                Set(Decorator.PaddingProperty, new Thickness(9, 5, 9, 5))));

            // Example entry buttons stretch to full width. Their content stretches too, so a row
            // layout inside can spread across the button.
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-example"),
                Resource(TemplatedControl.BackgroundProperty, "brush.surface"),
                Resource(TemplatedControl.BorderBrushProperty, "brush.line"),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(11, 11, 11, 11)),
                Set(TemplatedControl.PaddingProperty, new Thickness(13, 11, 13, 11)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)));
            // Hover fills the template presenter with the soft accent, the same presenter approach
            // as the other hover rules.
            rootInstance.Add(Rule(x => x.OfType<Button>().Class("rec-example").Class(":pointerover")
                    .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                Resource(ContentPresenter.BackgroundProperty, "brush.accent.soft")));

            // A 54 by 54 tile with radius 15 and a soft accent fill, used for the empty-state
            // icon.
            rootInstance.Add(Rule(x => x.OfType<Border>().Class("rec-empty-icon"),
                Set(Layoutable.WidthProperty, 54d),
                Set(Layoutable.HeightProperty, 54d),
                Set(Border.CornerRadiusProperty, new CornerRadius(15, 15, 15, 15)),
                Resource(Border.BackgroundProperty, "brush.accent.soft")));
        }
    }
}
