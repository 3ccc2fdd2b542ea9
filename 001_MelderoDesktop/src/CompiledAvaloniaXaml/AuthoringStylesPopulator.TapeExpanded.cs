/*
 * Builds the styles for the expanded tape view and appends them to the supplied root collection.
 * Each style selects a control type plus a style class, sometimes narrowed by a child, descendant
 * or template part, and receives its setters through the local Set helper. Colours and font
 * families come from dynamic resource keys, so they are looked up by name rather than fixed here.
 * The order of the root.Add calls matters. Where two matching styles set the same property, the
 * one added later wins, and the state and modifier styles below rely on that.
 */
using System;
using Avalonia;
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
        // Styles of "avares://Meldero.Desktop/Resources/Components/TapeExpanded.axaml".
        public static void PopulateTapeExpandedStyles(IServiceProvider serviceProvider, Styles root)
        {
            // Wraps a resource key in a DynamicResourceExtension, so the setter follows whatever
            // the key resolves to in the control's resource scope, including later changes such as
            // a theme swap, instead of capturing one brush or font.
            static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);
            // The OpenType "tnum" feature asks for tabular figures, so every digit has the same
            // advance width and numbers line up in right-aligned columns. A new collection is made
            // on each call, so no two setters share one instance.
            static FontFeatureCollection TabularFigures() => new FontFeatureCollection { FontFeature.Parse("+tnum") };
            // The uint is read as ARGB, so the leading zero byte is alpha and the brush is fully
            // transparent. A fresh brush is built for each setter that uses it.
            static ImmutableSolidColorBrush Transparent() => new ImmutableSolidColorBrush(0x00FFFFFFu);
            // Appends one property/value setter to the style. Later setters on the same style for
            // the same property would replace earlier ones, so each style lists a property once.
            static void Set(Style style, AvaloniaProperty property, object value) => style.Setters.Add(new Setter(property, value));

            var tapeBar = new Style(x => x.OfType<Border>().Class("xtape-bar"));
            Set(tapeBar, Layoutable.HeightProperty, 60d);
            // Thickness arguments run left, top, right, bottom, so this is 22 on the left and 18
            // on the right with no vertical padding. The fixed 60 height governs the bar's
            // vertical extent.
            Set(tapeBar, Decorator.PaddingProperty, new Thickness(22d, 0d, 18d, 0d));
            Set(tapeBar, Border.BackgroundProperty, Resource("brush.surface"));
            Set(tapeBar, Border.BorderBrushProperty, Resource("brush.line"));
            // Only the bottom edge gets a 1-pixel line, separating the bar from the content
            // beneath it.
            Set(tapeBar, Border.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 1d));
            root.Add(tapeBar);

            var tapeTitle = new Style(x => x.OfType<TextBlock>().Class("xtape-title"));
            Set(tapeTitle, TextBlock.FontFamilyProperty, Resource("font.ui"));
            Set(tapeTitle, TextBlock.FontSizeProperty, 15d);
            Set(tapeTitle, TextBlock.FontWeightProperty, FontWeight.Bold);
            Set(tapeTitle, TextBlock.ForegroundProperty, Resource("brush.ink"));
            root.Add(tapeTitle);

            var tapeCount = new Style(x => x.OfType<Border>().Class("xtape-count"));
            Set(tapeCount, Border.BackgroundProperty, Resource("brush.accent.soft"));
            // A 20 radius on every corner gives a pill shape whenever the badge is no taller than
            // 40. With 2 + 2 vertical padding plus one line of 11.5-size text, it stays well under
            // that.
            Set(tapeCount, Border.CornerRadiusProperty, new CornerRadius(20d, 20d, 20d, 20d));
            Set(tapeCount, Decorator.PaddingProperty, new Thickness(8d, 2d, 8d, 2d));
            Set(tapeCount, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
            root.Add(tapeCount);

            // Child() matches only a TextBlock that is the direct child of the badge border. A
            // TextBlock nested deeper inside would not pick up the mono font or dim colour.
            var tapeCountText = new Style(x => x.OfType<Border>().Class("xtape-count").Child().OfType<TextBlock>());
            Set(tapeCountText, TextBlock.FontFamilyProperty, Resource("font.mono"));
            Set(tapeCountText, TextBlock.FontSizeProperty, 11.5);
            Set(tapeCountText, TextBlock.ForegroundProperty, Resource("brush.ink.dim"));
            root.Add(tapeCountText);

            var switchLabel = new Style(x => x.OfType<TextBlock>().Class("xswitch-label"));
            Set(switchLabel, TextBlock.FontFamilyProperty, Resource("font.ui"));
            Set(switchLabel, TextBlock.FontSizeProperty, 12.5);
            Set(switchLabel, TextBlock.ForegroundProperty, Resource("brush.ink.dim"));
            Set(switchLabel, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
            root.Add(switchLabel);

            // A 1-wide, 22-tall filled rectangle acts as a vertical divider between items in the
            // 60-high bar.
            var barSeparator = new Style(x => x.OfType<Rectangle>().Class("xbar-sep"));
            Set(barSeparator, Layoutable.WidthProperty, 1d);
            Set(barSeparator, Layoutable.HeightProperty, 22d);
            Set(barSeparator, Shape.FillProperty, Resource("brush.line"));
            root.Add(barSeparator);

            var tapeSearch = new Style(x => x.OfType<TextBox>().Class("xtape-search"));
            Set(tapeSearch, Layoutable.WidthProperty, 160d);
            Set(tapeSearch, Layoutable.MinHeightProperty, 30d);
            Set(tapeSearch, TemplatedControl.PaddingProperty, new Thickness(10d, 4d, 10d, 4d));
            Set(tapeSearch, TemplatedControl.CornerRadiusProperty, new CornerRadius(9d, 9d, 9d, 9d));
            Set(tapeSearch, TemplatedControl.FontFamilyProperty, Resource("font.ui"));
            Set(tapeSearch, TemplatedControl.FontSizeProperty, 12.5);
            // The same brush.line key serves the border here and the bar and row dividers, so they
            // change together when that resource changes.
            Set(tapeSearch, TemplatedControl.BackgroundProperty, Resource("brush.key"));
            Set(tapeSearch, TemplatedControl.BorderBrushProperty, Resource("brush.line"));
            Set(tapeSearch, TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d));
            Set(tapeSearch, TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            root.Add(tapeSearch);

            var tapeList = new Style(x => x.OfType<ListBox>().Class("xtape-list"));
            Set(tapeList, TemplatedControl.BackgroundProperty, Resource("brush.paper"));
            Set(tapeList, TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d));
            root.Add(tapeList);

            // Descendant() reaches every ListBoxItem at any depth under an xtape-list ListBox. It
            // strips item padding, margin, background and rounding so each row's own Border
            // supplies the whole visual.
            var tapeListItem = new Style(x => x.OfType<ListBox>().Class("xtape-list").Descendant().OfType<ListBoxItem>());
            Set(tapeListItem, TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d));
            Set(tapeListItem, Layoutable.MarginProperty, new Thickness(0d, 0d, 0d, 0d));
            Set(tapeListItem, TemplatedControl.BackgroundProperty, Transparent());
            Set(tapeListItem, TemplatedControl.CornerRadiusProperty, new CornerRadius(0d, 0d, 0d, 0d));
            root.Add(tapeListItem);

            // Template() steps into the item's control template and targets its ContentPresenter.
            // This keeps the presenter transparent while hovered, leaving hover feedback to the
            // xrow border style further down.
            var tapeListItemPointerOver = new Style(x => x.OfType<ListBox>().Class("xtape-list").Descendant().OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>());
            Set(tapeListItemPointerOver, ContentPresenter.BackgroundProperty, Transparent());
            root.Add(tapeListItemPointerOver);

            // The same template-level override applies to the selected state, so selection alone
            // paints no highlight behind the row.
            var tapeListItemSelected = new Style(x => x.OfType<ListBox>().Class("xtape-list").Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>());
            Set(tapeListItemSelected, ContentPresenter.BackgroundProperty, Transparent());
            root.Add(tapeListItemSelected);

            // The base row carries a 1-pixel bottom divider and a transparent background. The
            // pointerover, editing and grand styles below swap that background, and their order
            // decides which one shows.
            var row = new Style(x => x.OfType<Border>().Class("xrow"));
            Set(row, Layoutable.MinHeightProperty, 52d);
            Set(row, Border.BorderBrushProperty, Resource("brush.line"));
            Set(row, Border.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 1d));
            Set(row, Border.BackgroundProperty, Transparent());
            root.Add(row);

            // Added after the base row style, so on hover the press brush replaces the transparent
            // background.
            var rowPointerOver = new Style(x => x.OfType<Border>().Class("xrow").Class(":pointerover"));
            Set(rowPointerOver, Border.BackgroundProperty, Resource("brush.key.press"));
            root.Add(rowPointerOver);

            // Added after the hover style. An editing row therefore keeps the soft accent
            // background whether or not the pointer is over it. The second branch matches a subset
            // of the first.
            var rowEditing = new Style(x => Selectors.Or(
                x.OfType<Border>().Class("xrow").Class("editing"),
                x.OfType<Border>().Class("xrow").Class("editing").Class(":pointerover")));
            Set(rowEditing, Border.BackgroundProperty, Resource("brush.accent.soft"));
            root.Add(rowEditing);

            // Comes after the editing style, so a row that has both grand and editing classes
            // shows brush.key.press rather than the soft accent.
            var rowGrand = new Style(x => x.OfType<Border>().Class("xrow").Class("grand"));
            Set(rowGrand, Border.BackgroundProperty, Resource("brush.key.press"));
            root.Add(rowGrand);

            // A 3-wide accent strip. Its height is not set here, so it follows whatever layout the
            // row gives it.
            var rowBar = new Style(x => x.OfType<Rectangle>().Class("xrow-bar"));
            Set(rowBar, Layoutable.WidthProperty, 3d);
            Set(rowBar, Shape.FillProperty, Resource("brush.accent"));
            root.Add(rowBar);

            var rowIndex = new Style(x => x.OfType<TextBlock>().Class("xrow-idx"));
            Set(rowIndex, TextBlock.FontFamilyProperty, Resource("font.mono"));
            Set(rowIndex, TextBlock.FontSizeProperty, 12d);
            Set(rowIndex, TextBlock.FontWeightProperty, FontWeight.Medium);
            Set(rowIndex, TextBlock.ForegroundProperty, Resource("brush.ink.dim"));
            root.Add(rowIndex);

            var rowTime = new Style(x => x.OfType<TextBlock>().Class("xrow-time"));
            Set(rowTime, TextBlock.FontFamilyProperty, Resource("font.mono"));
            Set(rowTime, TextBlock.FontSizeProperty, 10d);
            Set(rowTime, TextBlock.ForegroundProperty, Resource("brush.ink.dim"));
            // Opacity multiplies with the dim foreground, so timestamps render fainter than other
            // dim text such as the row index.
            Set(rowTime, Visual.OpacityProperty, 0.65);
            root.Add(rowTime);

            var rowLabel = new Style(x => x.OfType<TextBlock>().Class("xrow-label"));
            Set(rowLabel, TextBlock.FontFamilyProperty, Resource("font.ui"));
            Set(rowLabel, TextBlock.FontSizeProperty, 14.5);
            Set(rowLabel, TextBlock.ForegroundProperty, Resource("brush.ink"));
            // Long labels are cut at a character boundary with an ellipsis instead of wrapping,
            // which keeps rows near their 52 minimum height.
            Set(rowLabel, TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            root.Add(rowLabel);

            // Requires both classes. It only raises weight to SemiBold, and font, size and colour
            // still come from the plain xrow-label style.
            var rowLabelGrand = new Style(x => x.OfType<TextBlock>().Class("xrow-label").Class("grand"));
            Set(rowLabelGrand, TextBlock.FontWeightProperty, FontWeight.SemiBold);
            root.Add(rowLabelGrand);

            var rowProvenance = new Style(x => x.OfType<TextBlock>().Class("xrow-prov"));
            Set(rowProvenance, TextBlock.FontFamilyProperty, Resource("font.mono"));
            Set(rowProvenance, TextBlock.FontSizeProperty, 11d);
            Set(rowProvenance, TextBlock.ForegroundProperty, Resource("brush.ink.dim"));
            root.Add(rowProvenance);

            // A fixed 28 by 28 rounded square holds the operator glyph. The child text style
            // centres the glyph in both directions.
            var rowOperator = new Style(x => x.OfType<Border>().Class("xrow-op"));
            Set(rowOperator, Layoutable.WidthProperty, 28d);
            Set(rowOperator, Layoutable.HeightProperty, 28d);
            Set(rowOperator, Border.CornerRadiusProperty, new CornerRadius(8d, 8d, 8d, 8d));
            Set(rowOperator, Border.BackgroundProperty, Resource("brush.accent.soft"));
            Set(rowOperator, Border.BorderBrushProperty, Resource("brush.op.border"));
            Set(rowOperator, Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d));
            root.Add(rowOperator);

            var rowOperatorText = new Style(x => x.OfType<Border>().Class("xrow-op").Child().OfType<TextBlock>());
            Set(rowOperatorText, TextBlock.FontFamilyProperty, Resource("font.display"));
            Set(rowOperatorText, TextBlock.FontSizeProperty, 15d);
            Set(rowOperatorText, TextBlock.ForegroundProperty, Resource("brush.accent"));
            Set(rowOperatorText, Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            Set(rowOperatorText, Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center);
            root.Add(rowOperatorText);

            // For grand rows the operator box switches to a solid accent fill and drops its
            // 1-pixel border. Size and corner radius are still inherited from the base xrow-op
            // style.
            var rowOperatorGrand = new Style(x => x.OfType<Border>().Class("xrow-op").Class("grand"));
            Set(rowOperatorGrand, Border.BackgroundProperty, Resource("brush.accent"));
            Set(rowOperatorGrand, Border.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d));
            root.Add(rowOperatorGrand);

            // Added after the plain operator text style, so the on-accent foreground replaces
            // brush.accent. Otherwise the glyph would be the same colour as its new accent
            // background.
            var rowOperatorGrandText = new Style(x => x.OfType<Border>().Class("xrow-op").Class("grand").Child().OfType<TextBlock>());
            Set(rowOperatorGrandText, TextBlock.ForegroundProperty, Resource("brush.on.accent"));
            root.Add(rowOperatorGrandText);

            // Right alignment plus tabular figures keeps decimal places lined up down the tape,
            // because every digit occupies equal width.
            var rowValue = new Style(x => x.OfType<TextBlock>().Class("xrow-val"));
            Set(rowValue, TextBlock.FontFamilyProperty, Resource("font.display"));
            Set(rowValue, TextBlock.FontSizeProperty, 20d);
            Set(rowValue, TextBlock.ForegroundProperty, Resource("brush.ink"));
            Set(rowValue, TextBlock.TextAlignmentProperty, TextAlignment.Right);
            Set(rowValue, TextBlock.FontFeaturesProperty, TabularFigures());
            root.Add(rowValue);

            // The neg, total and grand modifiers each override only the properties they list. A
            // value with both neg and grand gets the negative colour, bold weight and size 23
            // together.
            var rowValueNegative = new Style(x => x.OfType<TextBlock>().Class("xrow-val").Class("neg"));
            Set(rowValueNegative, TextBlock.ForegroundProperty, Resource("brush.semantic.negative"));
            root.Add(rowValueNegative);

            var rowValueTotal = new Style(x => x.OfType<TextBlock>().Class("xrow-val").Class("total"));
            Set(rowValueTotal, TextBlock.FontWeightProperty, FontWeight.Bold);
            root.Add(rowValueTotal);

            // Bumps size from 20 to 23 on top of bold. Family, colour, alignment and tabular
            // figures still come from the base xrow-val style.
            var rowValueGrand = new Style(x => x.OfType<TextBlock>().Class("xrow-val").Class("grand"));
            Set(rowValueGrand, TextBlock.FontWeightProperty, FontWeight.Bold);
            Set(rowValueGrand, TextBlock.FontSizeProperty, 23d);
            root.Add(rowValueGrand);

            // Shows a superseded value: struck through, right-aligned and at 0.6 opacity over the
            // dim brush. It keeps tabular figures, so it lines up digit for digit with the new
            // value shown in the xval-new style.
            var rowOldValue = new Style(x => x.OfType<TextBlock>().Class("xrow-old"));
            Set(rowOldValue, TextBlock.FontFamilyProperty, Resource("font.display"));
            Set(rowOldValue, TextBlock.FontSizeProperty, 15d);
            Set(rowOldValue, TextBlock.ForegroundProperty, Resource("brush.ink.dim"));
            Set(rowOldValue, Visual.OpacityProperty, 0.6);
            Set(rowOldValue, TextBlock.TextAlignmentProperty, TextAlignment.Right);
            Set(rowOldValue, TextBlock.TextDecorationsProperty, TextDecorations.Strikethrough);
            Set(rowOldValue, TextBlock.FontFeaturesProperty, TabularFigures());
            root.Add(rowOldValue);

            var newValue = new Style(x => x.OfType<TextBlock>().Class("xval-new"));
            Set(newValue, TextBlock.FontFamilyProperty, Resource("font.display"));
            Set(newValue, TextBlock.FontSizeProperty, 20d);
            Set(newValue, TextBlock.FontWeightProperty, FontWeight.Bold);
            Set(newValue, TextBlock.ForegroundProperty, Resource("brush.accent"));
            Set(newValue, TextBlock.TextAlignmentProperty, TextAlignment.Right);
            Set(newValue, TextBlock.FontFeaturesProperty, TabularFigures());
            root.Add(newValue);

            // The in-place value editor uses the display font at 20, the same size as the xrow-val
            // text it stands in for. Right alignment keeps typed digits in the same column.
            var valueInput = new Style(x => x.OfType<TextBox>().Class("xval-input"));
            Set(valueInput, Layoutable.WidthProperty, 140d);
            Set(valueInput, Layoutable.MinHeightProperty, 38d);
            Set(valueInput, TemplatedControl.PaddingProperty, new Thickness(11d, 5d, 11d, 5d));
            Set(valueInput, TemplatedControl.CornerRadiusProperty, new CornerRadius(9d, 9d, 9d, 9d));
            Set(valueInput, TemplatedControl.FontFamilyProperty, Resource("font.display"));
            Set(valueInput, TemplatedControl.FontSizeProperty, 20d);
            Set(valueInput, TemplatedControl.FontWeightProperty, FontWeight.SemiBold);
            Set(valueInput, TextBox.TextAlignmentProperty, TextAlignment.Right);
            Set(valueInput, TemplatedControl.BackgroundProperty, Resource("brush.surface"));
            Set(valueInput, TemplatedControl.ForegroundProperty, Resource("brush.ink"));
            Set(valueInput, TemplatedControl.BorderBrushProperty, Resource("brush.accent"));
            Set(valueInput, TemplatedControl.BorderThicknessProperty, new Thickness(2d, 2d, 2d, 2d));
            Set(valueInput, TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            root.Add(valueInput);

            // Targets the TextBox template's Border named PART_BorderElement while hovered or
            // focused. It restates the surface background and the 2-pixel accent border so those
            // states look the same as the resting editor set above.
            var valueInputBorder = new Style(x => Selectors.Or(
                x.OfType<TextBox>().Class("xval-input").Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"),
                x.OfType<TextBox>().Class("xval-input").Class(":focus").Template().OfType<Border>().Name("PART_BorderElement")));
            Set(valueInputBorder, Border.BackgroundProperty, Resource("brush.surface"));
            Set(valueInputBorder, Border.BorderBrushProperty, Resource("brush.accent"));
            Set(valueInputBorder, Border.BorderThicknessProperty, new Thickness(2d, 2d, 2d, 2d));
            root.Add(valueInputBorder);

            var editNote = new Style(x => x.OfType<TextBlock>().Class("xedit-note"));
            Set(editNote, TextBlock.FontFamilyProperty, Resource("font.ui"));
            Set(editNote, TextBlock.FontSizeProperty, 12d);
            Set(editNote, TextBlock.ForegroundProperty, Resource("brush.accent"));
            root.Add(editNote);

            var rowActions = new Style(x => x.OfType<Border>().Class("xrow-acts"));
            Set(rowActions, Border.BackgroundProperty, Resource("brush.surface"));
            Set(rowActions, Border.CornerRadiusProperty, new CornerRadius(10d, 10d, 10d, 10d));
            Set(rowActions, Decorator.PaddingProperty, new Thickness(3d, 3d, 3d, 3d));
            Set(rowActions, Border.BorderBrushProperty, Resource("brush.line"));
            Set(rowActions, Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d));
            // The shadow string reads as x offset 0, y offset 4, blur 14, spread -4. The colour's
            // leading 4D byte is alpha, so this is partly transparent black. The negative spread
            // pulls the shadow in so it mainly shows below the panel.
            Set(rowActions, Border.BoxShadowProperty, BoxShadows.Parse("0 4 14 -4 #4D000000"));
            root.Add(rowActions);

            // Descendant() sizes every Button with the tool class anywhere inside the action panel
            // to 28 by 28, matching the operator box.
            var rowActionTool = new Style(x => x.OfType<Border>().Class("xrow-acts").Descendant().OfType<Button>().Class("tool"));
            Set(rowActionTool, Layoutable.WidthProperty, 28d);
            Set(rowActionTool, Layoutable.HeightProperty, 28d);
            root.Add(rowActionTool);

            var tapeFoot = new Style(x => x.OfType<Border>().Class("xtape-foot"));
            // Horizontal padding of 22 matches the header bar's left padding, so footer and header
            // content start at the same x position.
            Set(tapeFoot, Decorator.PaddingProperty, new Thickness(22d, 16d, 22d, 16d));
            Set(tapeFoot, Border.BackgroundProperty, Resource("brush.surface"));
            Set(tapeFoot, Border.BorderBrushProperty, Resource("brush.line"));
            // Only the top edge has a line here, the mirror of the header bar's bottom line.
            Set(tapeFoot, Border.BorderThicknessProperty, new Thickness(0d, 1d, 0d, 0d));
            root.Add(tapeFoot);

            var statLabel = new Style(x => x.OfType<TextBlock>().Class("xstat-lbl"));
            Set(statLabel, TextBlock.FontFamilyProperty, Resource("font.ui"));
            Set(statLabel, TextBlock.FontSizeProperty, 10.5);
            // A letter spacing of 1.05 equals one tenth of the 10.5 font size.
            Set(statLabel, TextBlock.LetterSpacingProperty, 1.05);
            Set(statLabel, TextBlock.ForegroundProperty, Resource("brush.ink.dim"));
            root.Add(statLabel);

            var statNumber = new Style(x => x.OfType<TextBlock>().Class("xstat-num"));
            Set(statNumber, TextBlock.FontFamilyProperty, Resource("font.display"));
            Set(statNumber, TextBlock.FontSizeProperty, 17d);
            Set(statNumber, TextBlock.FontWeightProperty, FontWeight.Medium);
            Set(statNumber, TextBlock.ForegroundProperty, Resource("brush.ink"));
            Set(statNumber, TextBlock.FontFeaturesProperty, TabularFigures());
            root.Add(statNumber);

            var grandTotalLabel = new Style(x => x.OfType<TextBlock>().Class("xgt-lbl"));
            Set(grandTotalLabel, TextBlock.FontFamilyProperty, Resource("font.ui"));
            Set(grandTotalLabel, TextBlock.FontSizeProperty, 11d);
            // A letter spacing of 1.32 is 12% of the 11 font size.
            Set(grandTotalLabel, TextBlock.LetterSpacingProperty, 1.32);
            Set(grandTotalLabel, TextBlock.ForegroundProperty, Resource("brush.ink.dim"));
            Set(grandTotalLabel, TextBlock.TextAlignmentProperty, TextAlignment.Right);
            root.Add(grandTotalLabel);

            var grandTotalNumber = new Style(x => x.OfType<TextBlock>().Class("xgt-num"));
            Set(grandTotalNumber, TextBlock.FontFamilyProperty, Resource("font.display"));
            Set(grandTotalNumber, TextBlock.FontSizeProperty, 32d);
            Set(grandTotalNumber, TextBlock.FontWeightProperty, FontWeight.Bold);
            // A letter spacing of -0.64 is 2% of the 32 font size, pulled negative so the large
            // digits sit tighter. Tabular figures still keep each digit the same width.
            Set(grandTotalNumber, TextBlock.LetterSpacingProperty, -0.64);
            Set(grandTotalNumber, TextBlock.ForegroundProperty, Resource("brush.ink"));
            Set(grandTotalNumber, TextBlock.TextAlignmentProperty, TextAlignment.Right);
            Set(grandTotalNumber, TextBlock.FontFeaturesProperty, TabularFigures());
            root.Add(grandTotalNumber);
        }
    }
}
