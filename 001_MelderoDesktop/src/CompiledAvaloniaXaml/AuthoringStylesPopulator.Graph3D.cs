/*
 * Builds the look of controls tagged with g3- classes by appending one Style per rule to the
 * supplied Styles collection. Local helpers build selectors from a type plus a class, from an
 * extra class or pseudo-class, or from a named element inside a control's template. Setters either
 * hold a fixed value or a dynamic resource reference looked up by key. Rules are appended in
 * source order. Where a base rule and a state rule (sel, on, :focus, :pointerover) both match one
 * element and set the same property, the later rule supplies the value, so each state rule has to
 * stay after its base.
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
using Meldero.Desktop.Controls.MathText;

namespace CompiledAvaloniaXaml
{
    public partial class AuthoringStylesPopulator
    {
        /// <summary>
        /// Each call appends a fresh set of styles, so calling it twice on the same collection adds
        /// every rule again.
        /// </summary>
        public static void PopulateGraph3DStyles(IServiceProvider serviceProvider, Styles rootInstance)
        {
            // Shared by every rule that needs a see-through fill. The uint is ARGB, and its zero
            // alpha byte makes the colour fully transparent. One immutable instance is reused
            // across all those setters.
            var transparent = new ImmutableSolidColorBrush(0x00FFFFFFu);

            // Matches elements of type T that carry class cls; for example, Of<Border>("g3-row")
            // gives Border.g3-row. OfType compares the element's style key for equality, so a
            // subclass that reports its own style key is not matched.
            Selector Of<T>(string cls) => Selectors.Class(Selectors.OfType(null, typeof(T)), cls);
            // Narrows an existing selector by one more class. Avalonia keeps pseudo-classes in the
            // same class list with a leading colon, which is why passing ":focus" or
            // ":pointerover" here yields a state selector such as TextBox.g3-expr:focus.
            Selector With(Selector owner, string cls) => Selectors.Class(owner, cls);
            // Steps into the owner's control template and picks the element of type T with the
            // given name. For example, Part<Border>(Of<TextBox>("g3-expr"), "PART_BorderElement")
            // gives TextBox.g3-expr /template/ Border#PART_BorderElement. It matches only if the
            // applied template contains an element of that type and name.
            Selector Part<T>(Selector owner, string name) => Selectors.Name(Selectors.OfType(Selectors.Template(owner), typeof(T)), name);
            Setter Set(AvaloniaProperty property, object value) => new Setter(property, value);
            // Wraps the key in a DynamicResourceExtension, so the value is looked up in the
            // resource tree at run time and follows later changes to that resource.
            Setter Res(AvaloniaProperty property, string key) => new Setter(property, new DynamicResourceExtension(key));
            // Builds one Style from a selector and its setters and appends it to rootInstance.
            // Nothing is deduplicated, and the order of calls decides which of two matching rules
            // wins on a shared property.
            void Rule(Selector selector, params SetterBase[] setters)
            {
                var style = new Style { Selector = selector };
                foreach (var setter in setters)
                    style.Setters.Add(setter);
                rootInstance.Add(style);
            }

            // Expression rows
            Rule(Of<Border>("g3-row"),
                Res(Border.BackgroundProperty, "brush.paper"),
                Res(Border.BorderBrushProperty, "brush.line"),
                Set(Border.BorderThicknessProperty, new Thickness(1.5, 1.5, 1.5, 1.5)),
                Set(Border.CornerRadiusProperty, new CornerRadius(12, 12, 12, 12)),
                Set(Decorator.PaddingProperty, new Thickness(11, 10, 11, 10)));
            // Must stay after the base g3-row rule: both match a selected row and set Background
            // and BorderBrush, and the later rule supplies the values.
            Rule(With(Of<Border>("g3-row"), "sel"),
                Res(Border.BackgroundProperty, "brush.surface"),
                Res(Border.BorderBrushProperty, "brush.accent"));
            // Touches only Opacity, so a row with both sel and off keeps the selected colours and
            // is drawn at half opacity.
            Rule(With(Of<Border>("g3-row"), "off"),
                Set(Visual.OpacityProperty, 0.5));

            Rule(Of<TextBlock>("g3-expr-lab"),
                Res(TextBlock.FontFamilyProperty, "font.display"),
                Set(TextBlock.FontStyleProperty, FontStyle.Italic),
                Set(TextBlock.FontSizeProperty, 15.0),
                Res(TextBlock.ForegroundProperty, "brush.ink.dim"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Sized at 10 against the 15 of g3-expr-lab, and bottom-aligned with a 2-unit bottom
            // margin, so it sits low beside the label text rather than centred on it.
            Rule(Of<TextBlock>("g3-expr-sub"),
                Res(TextBlock.FontFamilyProperty, "font.display"),
                Set(TextBlock.FontStyleProperty, FontStyle.Italic),
                Set(TextBlock.FontSizeProperty, 10.0),
                Res(TextBlock.ForegroundProperty, "brush.ink.dim"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Bottom),
                Set(Layoutable.MarginProperty, new Thickness(0.5, 0, 0, 2)));
            // CharacterEllipsis cuts an expression that is wider than its slot at a character
            // boundary and appends an ellipsis instead of letting it overflow.
            Rule(Of<MathExpressionView>("g3-expr"),
                Res(TextBlock.FontFamilyProperty, "font.display"),
                Set(TextBlock.FontSizeProperty, 15.0),
                Res(TextBlock.ForegroundProperty, "brush.ink"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Set(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));

            // Inline expression editor
            Rule(Of<TextBox>("g3-expr"),
                Set(TemplatedControl.BackgroundProperty, transparent),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                Set(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                Set(Layoutable.MinHeightProperty, 0.0),
                Res(TemplatedControl.FontFamilyProperty, "font.display"),
                Set(TemplatedControl.FontSizeProperty, 15.0),
                Res(TemplatedControl.ForegroundProperty, "brush.ink"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // The TextBox template draws its frame through this named Border, so the fill and
            // thickness are cleared here as well as on the control itself.
            Rule(Part<Border>(Of<TextBox>("g3-expr"), "PART_BorderElement"),
                Set(Border.BackgroundProperty, transparent),
                Set(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
            // Applies while the editor has focus and, being added later, wins over the previous
            // part rule. It keeps the thickness at zero and makes the brush transparent, so
            // focusing the inline editor brings back no visible frame.
            Rule(Part<Border>(With(Of<TextBox>("g3-expr"), ":focus"), "PART_BorderElement"),
                Set(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                Set(Border.BorderBrushProperty, transparent));

            // Primitive list
            Rule(Of<Border>("g3-prim"),
                Res(Border.BackgroundProperty, "brush.paper"),
                Res(Border.BorderBrushProperty, "brush.line"),
                Set(Border.BorderThicknessProperty, new Thickness(1.5, 1.5, 1.5, 1.5)),
                Set(Border.CornerRadiusProperty, new CornerRadius(12, 12, 12, 12)));
            // Unlike a selected row, a selected primitive keeps its paper background and changes
            // only its border to the accent brush.
            Rule(With(Of<Border>("g3-prim"), "sel"),
                Res(Border.BorderBrushProperty, "brush.accent"));
            Rule(With(Of<Border>("g3-prim"), "off"),
                Set(Visual.OpacityProperty, 0.5));
            // A fixed 22 by 22 box with 6-unit corners; the g3-x button uses the same 22 size.
            Rule(Of<Border>("g3-prim-ic"),
                Set(Layoutable.WidthProperty, 22.0),
                Set(Layoutable.HeightProperty, 22.0),
                Set(Border.CornerRadiusProperty, new CornerRadius(6, 6, 6, 6)));
            Rule(Of<TextBlock>("g3-prim-name"),
                Res(TextBlock.FontFamilyProperty, "font.ui"),
                Set(TextBlock.FontSizeProperty, 13.0),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Res(TextBlock.ForegroundProperty, "brush.ink"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // Labelled value fields
            Rule(Of<TextBlock>("g3-fld-label"),
                Res(TextBlock.FontFamilyProperty, "font.mono"),
                Set(TextBlock.FontSizeProperty, 9.0),
                Set(TextBlock.LetterSpacingProperty, 0.4),
                Res(TextBlock.ForegroundProperty, "brush.ink.dim"),
                Set(Layoutable.MarginProperty, new Thickness(2, 0, 0, 3)));
            // Text is right-aligned. MinHeight 0 removes any larger minimum height, so the 5-unit
            // vertical padding and the 13.5 font size alone set the box height.
            Rule(Of<TextBox>("g3-fld-val"),
                Res(TemplatedControl.BackgroundProperty, "brush.surface"),
                Res(TemplatedControl.BorderBrushProperty, "brush.line"),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(7, 7, 7, 7)),
                Set(TemplatedControl.PaddingProperty, new Thickness(8, 5, 8, 5)),
                Set(Layoutable.MinHeightProperty, 0.0),
                Res(TemplatedControl.FontFamilyProperty, "font.display"),
                Set(TemplatedControl.FontSizeProperty, 13.5),
                Res(TemplatedControl.ForegroundProperty, "brush.ink"),
                Set(TextBox.TextAlignmentProperty, TextAlignment.Right));
            // Repeats the control's surface, line brush, 1-unit border and 7-unit corners on the
            // template border, keeping the drawn frame identical to the control-level values.
            Rule(Part<Border>(Of<TextBox>("g3-fld-val"), "PART_BorderElement"),
                Res(Border.BackgroundProperty, "brush.surface"),
                Res(Border.BorderBrushProperty, "brush.line"),
                Set(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(7, 7, 7, 7)));
            // On focus the frame grows from 1 to 1.5 units and switches to the accent brush. This
            // rule must follow the unfocused part rule so these values win.
            Rule(Part<Border>(With(Of<TextBox>("g3-fld-val"), ":focus"), "PART_BorderElement"),
                Res(Border.BorderBrushProperty, "brush.accent"),
                Set(Border.BorderThicknessProperty, new Thickness(1.5, 1.5, 1.5, 1.5)));

            // Add button
            Rule(Of<Button>("g3-add"),
                Set(TemplatedControl.BackgroundProperty, transparent),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(11, 11, 11, 11)),
                Set(TemplatedControl.PaddingProperty, new Thickness(9, 9, 9, 9)),
                Res(TemplatedControl.ForegroundProperty, "brush.accent"),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            // The hover colour goes onto the template's content presenter instead of the Button's
            // Background, which stays transparent from the rule above.
            Rule(Part<ContentPresenter>(With(Of<Button>("g3-add"), ":pointerover"), "PART_ContentPresenter"),
                Res(ContentPresenter.BackgroundProperty, "brush.accent.soft"));

            // Kind buttons
            Rule(Of<Button>("g3-kind"),
                Res(TemplatedControl.BackgroundProperty, "brush.paper"),
                Res(TemplatedControl.BorderBrushProperty, "brush.line"),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10, 10, 10, 10)),
                Set(TemplatedControl.PaddingProperty, new Thickness(4, 9, 4, 7)),
                Res(TemplatedControl.ForegroundProperty, "brush.ink.dim"),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            Rule(Part<ContentPresenter>(With(Of<Button>("g3-kind"), ":pointerover"), "PART_ContentPresenter"),
                Res(ContentPresenter.BackgroundProperty, "brush.surface"));
            // on is a plain class, so it stays in effect until it is removed from Classes. This
            // rule recolours text and border on the Button itself, while the next rule fills the
            // presenter; both are needed for the full look.
            Rule(With(Of<Button>("g3-kind"), "on"),
                Res(TemplatedControl.ForegroundProperty, "brush.accent"),
                Res(TemplatedControl.BorderBrushProperty, "brush.op.border"));
            // Added after the :pointerover part rule, so an on button that is also hovered shows
            // the accent.soft fill rather than the surface hover fill.
            Rule(Part<ContentPresenter>(With(Of<Button>("g3-kind"), "on"), "PART_ContentPresenter"),
                Res(ContentPresenter.BackgroundProperty, "brush.accent.soft"),
                Res(ContentPresenter.BorderBrushProperty, "brush.op.border"));

            // Remove button
            Rule(Of<Button>("g3-x"),
                Set(TemplatedControl.BackgroundProperty, transparent),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(7, 7, 7, 7)),
                Set(TemplatedControl.PaddingProperty, new Thickness(4, 4, 4, 4)),
                Set(Layoutable.WidthProperty, 22.0),
                Set(Layoutable.HeightProperty, 22.0),
                Res(TemplatedControl.ForegroundProperty, "brush.ink.dim"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Hover is split across two rules. This one fills the presenter, and the next
            // recolours the Button's own foreground with brush.semantic.negative.
            Rule(Part<ContentPresenter>(With(Of<Button>("g3-x"), ":pointerover"), "PART_ContentPresenter"),
                Res(ContentPresenter.BackgroundProperty, "brush.key.hover"));
            Rule(With(Of<Button>("g3-x"), ":pointerover"),
                Res(TemplatedControl.ForegroundProperty, "brush.semantic.negative"));

            // Chips
            Rule(Of<Button>("g3-chip"),
                Res(TemplatedControl.BackgroundProperty, "brush.surface"),
                Res(TemplatedControl.BorderBrushProperty, "brush.line"),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(9, 9, 9, 9)),
                Set(Layoutable.HeightProperty, 32.0),
                Set(TemplatedControl.PaddingProperty, new Thickness(12, 0, 12, 0)),
                Res(TemplatedControl.ForegroundProperty, "brush.ink.dim"));
            Rule(Part<ContentPresenter>(With(Of<Button>("g3-chip"), ":pointerover"), "PART_ContentPresenter"),
                Res(ContentPresenter.BackgroundProperty, "brush.key.hover"));
            // Mirrors the kind buttons: the on class changes the Button's foreground and border
            // brush, and the presenter rule below supplies the fill.
            Rule(With(Of<Button>("g3-chip"), "on"),
                Res(TemplatedControl.ForegroundProperty, "brush.accent"),
                Res(TemplatedControl.BorderBrushProperty, "brush.op.border"));
            // Placed after the chip hover rule, so the accent.soft fill wins when a chip is both
            // on and hovered.
            Rule(Part<ContentPresenter>(With(Of<Button>("g3-chip"), "on"), "PART_ContentPresenter"),
                Res(ContentPresenter.BackgroundProperty, "brush.accent.soft"),
                Res(ContentPresenter.BorderBrushProperty, "brush.op.border"));

            // Hint and readout cards
            Rule(Of<Border>("g3-hint"),
                Res(Border.BackgroundProperty, "brush.surface"),
                Res(Border.BorderBrushProperty, "brush.line"),
                Set(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(9, 9, 9, 9)),
                Set(Decorator.PaddingProperty, new Thickness(11, 6, 11, 6)),
                Set(Visual.OpacityProperty, 0.9));
            // Unlike the hint card, this card has a drop shadow parsed once, when the styles are
            // built, from a box-shadow string. MinWidth 184 keeps it from shrinking to narrow
            // content.
            Rule(Of<Border>("g3-readout"),
                Res(Border.BackgroundProperty, "brush.surface"),
                Res(Border.BorderBrushProperty, "brush.line"),
                Set(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(13, 13, 13, 13)),
                Set(Decorator.PaddingProperty, new Thickness(14, 12, 14, 12)),
                Set(Layoutable.MinWidthProperty, 184.0),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("0 12 30 -12 #2A1A1259")));

            // Tool buttons
            Rule(Of<Button>("g3-tool"),
                Res(TemplatedControl.BackgroundProperty, "brush.key"),
                Res(TemplatedControl.ForegroundProperty, "brush.ink"),
                Res(TemplatedControl.BorderBrushProperty, "brush.line"),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(11, 11, 11, 11)),
                Set(Layoutable.HeightProperty, 42.0),
                Set(TemplatedControl.PaddingProperty, new Thickness(16, 0, 16, 0)),
                Res(TemplatedControl.FontFamilyProperty, "font.ui"),
                Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            Rule(Part<ContentPresenter>(With(Of<Button>("g3-tool"), ":pointerover"), "PART_ContentPresenter"),
                Res(ContentPresenter.BackgroundProperty, "brush.key.hover"));
            // Only the foreground changes on the Button. Unlike the kind and chip rules, the
            // control-level BorderBrush stays brush.line, and the presenter rule below sets
            // brush.op.border there instead.
            Rule(With(Of<Button>("g3-tool"), "on"),
                Res(TemplatedControl.ForegroundProperty, "brush.accent"));
            Rule(Part<ContentPresenter>(With(Of<Button>("g3-tool"), "on"), "PART_ContentPresenter"),
                Res(ContentPresenter.BackgroundProperty, "brush.accent.soft"),
                Res(ContentPresenter.BorderBrushProperty, "brush.op.border"));

            // Segmented switch
            Rule(Of<Border>("g3-seg"),
                Res(Border.BackgroundProperty, "brush.screen"),
                Res(Border.BorderBrushProperty, "brush.line"),
                Set(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(11, 11, 11, 11)),
                Set(Decorator.PaddingProperty, new Thickness(3, 3, 3, 3)));
            // Items start transparent inside the g3-seg track, so only a hovered or on item shows
            // a fill.
            Rule(Of<Button>("g3-seg-item"),
                Set(TemplatedControl.BackgroundProperty, transparent),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)),
                Set(TemplatedControl.PaddingProperty, new Thickness(14, 8, 14, 8)),
                Res(TemplatedControl.FontFamilyProperty, "font.ui"),
                Set(TemplatedControl.FontSizeProperty, 12.5),
                Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                Res(TemplatedControl.ForegroundProperty, "brush.ink.dim"));
            Rule(Part<ContentPresenter>(With(Of<Button>("g3-seg-item"), ":pointerover"), "PART_ContentPresenter"),
                Res(ContentPresenter.BackgroundProperty, "brush.key.hover"));
            Rule(With(Of<Button>("g3-seg-item"), "on"),
                Res(TemplatedControl.ForegroundProperty, "brush.accent"));
            // The on item gets a surface fill plus a small shadow on its presenter, set against
            // the brush.screen track. It is listed after the hover rule, so it wins on an on item
            // that is also hovered.
            Rule(Part<ContentPresenter>(With(Of<Button>("g3-seg-item"), "on"), "PART_ContentPresenter"),
                Res(ContentPresenter.BackgroundProperty, "brush.surface"),
                Set(ContentPresenter.BoxShadowProperty, BoxShadows.Parse("0 2 6 -3 #2A1A1240")));

            // Section headings
            Rule(Of<TextBlock>("g3-sec-h"),
                Res(TextBlock.FontFamilyProperty, "font.ui"),
                Set(TextBlock.FontSizeProperty, 11.0),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.LetterSpacingProperty, 1.3),
                Res(TextBlock.ForegroundProperty, "brush.ink.dim"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Uses the mono font at 10.5 and the same vertical centring as g3-sec-h.
            Rule(Of<TextBlock>("g3-count"),
                Res(TextBlock.FontFamilyProperty, "font.mono"),
                Set(TextBlock.FontSizeProperty, 10.5),
                Res(TextBlock.ForegroundProperty, "brush.ink.dim"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        }
    }
}
