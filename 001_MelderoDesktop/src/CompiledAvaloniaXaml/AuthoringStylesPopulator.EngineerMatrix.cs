/*
 * Adds a fixed sequence of Avalonia styles to the given Styles collection. They cover controls
 * tagged with these classes: labels, square stepper buttons, numeric cell text boxes, operation
 * buttons, cards with label and value text, and utility and adopt buttons. Fonts and brushes are
 * given as resource keys and resolved as dynamic resources through the supplied service provider,
 * so they follow changes to those resources after population. Hover and disabled backgrounds for
 * buttons are set on the content presenter inside the button template rather than on the button.
 * Narrower two-class styles are added after their base style, so where both match, the later one's
 * value is used.
 */
#pragma warning disable 1591

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class AuthoringStylesPopulator
    {
        /// <summary>
        /// Every style is appended to rootInstance in the order written, and root is only used to
        /// resolve dynamic resource keys, so the caller must pass the provider for the scope that
        /// owns those resources.
        /// </summary>
        public static void PopulateEngineerMatrixStyles(IServiceProvider root, Styles rootInstance)
        {
            // Each call builds a new DynamicResourceExtension for the key and asks it for its
            // value with root. The returned object is used directly as a setter value, so the
            // property tracks the resource instead of copying its value once.
            object Dynamic(string key) => new DynamicResourceExtension(key).ProvideValue(root);

            // Builds a selector for the presenter named PART_ContentPresenter inside the template
            // of a Button carrying both the class and the pseudo-class. For example, ("stepper",
            // ":pointerover") matches that presenter only while a stepper button is hovered. It
            // has no effect on buttons whose template lacks a ContentPresenter with that name.
            Selector ButtonPresenter(string buttonClass, string pseudoClass) =>
                Selectors.OfType(null, typeof(Button))
                    .Class(buttonClass)
                    .Class(pseudoClass)
                    .Template()
                    .OfType(typeof(ContentPresenter))
                    .Name("PART_ContentPresenter");

            // These setters are the same as those for emat-card-lbl below, so changing one label
            // look does not change the other.
            rootInstance.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(TextBlock)).Class("emat-lbl"),
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, Dynamic("font.ui")),
                    new Setter(TextBlock.FontSizeProperty, 11d),
                    new Setter(TextBlock.LetterSpacingProperty, 0.8d),
                    new Setter(TextBlock.ForegroundProperty, Dynamic("brush.ink.dim")),
                }
            });

            // This is a fixed 28 by 28 square with zero padding, so the 16-point display-font
            // glyph is centred by the content alignments rather than pushed by padding.
            rootInstance.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Button)).Class("stepper"),
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 28d),
                    new Setter(Layoutable.HeightProperty, 28d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8d, 8d, 8d, 8d)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)),
                    new Setter(TemplatedControl.BackgroundProperty, Dynamic("brush.key")),
                    new Setter(TemplatedControl.ForegroundProperty, Dynamic("brush.ink")),
                    new Setter(TemplatedControl.BorderBrushProperty, Dynamic("brush.line")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                    new Setter(TemplatedControl.FontFamilyProperty, Dynamic("font.display")),
                    new Setter(TemplatedControl.FontSizeProperty, 16d),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                }
            });

            // Hover changes only the presenter background to brush.key.hover, while the border and
            // foreground keep the stepper values.
            rootInstance.Add(new Style
            {
                Selector = ButtonPresenter("stepper", ":pointerover"),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Dynamic("brush.key.hover")),
                }
            });

            // Cell text boxes are 56 wide with centred 18-point text, and the other cell styles
            // here build on this one.
            rootInstance.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(TextBox)).Class("mcell"),
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 56d),
                    new Setter(TemplatedControl.BackgroundProperty, Dynamic("brush.surface")),
                    new Setter(TemplatedControl.BorderBrushProperty, Dynamic("brush.line")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8d, 8d, 8d, 8d)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(6d, 6d, 6d, 6d)),
                    new Setter(TemplatedControl.FontFamilyProperty, Dynamic("font.display")),
                    new Setter(TemplatedControl.FontSizeProperty, 18d),
                    new Setter(TemplatedControl.ForegroundProperty, Dynamic("brush.ink")),
                    new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center),
                }
            });

            // Matches only text boxes with both mcell and param classes. It changes just the width
            // from 56 to 80, and every other setter still comes from the mcell style above.
            rootInstance.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(TextBox)).Class("mcell").Class("param"),
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 80d),
                }
            });

            // Operation buttons use more padding (15 horizontal, 9 vertical) and a 10 radius,
            // which makes them larger than the utility and adopt buttons below.
            rootInstance.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Button)).Class("ematop"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Dynamic("brush.key")),
                    new Setter(TemplatedControl.ForegroundProperty, Dynamic("brush.ink")),
                    new Setter(TemplatedControl.BorderBrushProperty, Dynamic("brush.line")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10d, 10d, 10d, 10d)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(15d, 9d, 15d, 9d)),
                    new Setter(TemplatedControl.FontFamilyProperty, Dynamic("font.display")),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                }
            });

            // Same hover treatment as the stepper, applied to operation buttons.
            rootInstance.Add(new Style
            {
                Selector = ButtonPresenter("ematop", ":pointerover"),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Dynamic("brush.key.hover")),
                }
            });

            // Opacity applies to the whole button, border and text included, dimming it to 40
            // percent while disabled.
            rootInstance.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Button)).Class("ematop").Class(":disabled"),
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.4d),
                }
            });

            // Forces the presenter of a disabled operation button to the same brush.key the button
            // itself uses. The disabled look is therefore the normal fill dimmed by the opacity
            // above.
            rootInstance.Add(new Style
            {
                Selector = ButtonPresenter("ematop", ":disabled"),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Dynamic("brush.key")),
                }
            });

            // Only shape and inner spacing are set for cards, with no background or border, so
            // those come from the control or other styles.
            rootInstance.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Border)).Class("emat-card"),
                Setters =
                {
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(14d, 14d, 14d, 14d)),
                    new Setter(Decorator.PaddingProperty, new Thickness(18d, 16d, 18d, 16d)),
                }
            });

            // Small dim caption text for a card, matching the emat-lbl label style.
            rootInstance.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(TextBlock)).Class("emat-card-lbl"),
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, Dynamic("font.ui")),
                    new Setter(TextBlock.FontSizeProperty, 11d),
                    new Setter(TextBlock.LetterSpacingProperty, 0.8d),
                    new Setter(TextBlock.ForegroundProperty, Dynamic("brush.ink.dim")),
                }
            });

            // The 8 top margin separates the large bold value from the caption above it when they
            // are stacked.
            rootInstance.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(TextBlock)).Class("emat-card-val"),
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, Dynamic("font.display")),
                    new Setter(TextBlock.FontSizeProperty, 26d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                    new Setter(TextBlock.ForegroundProperty, Dynamic("brush.ink")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0d, 8d, 0d, 0d)),
                }
            });

            // A value that also carries the new class keeps the size and weight above and only
            // switches its colour to brush.accent.
            rootInstance.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(TextBlock)).Class("emat-card-val").Class("new"),
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Dynamic("brush.accent")),
                }
            });

            // Utility buttons are the smallest text buttons here, with 11.5-point ui font and 8 by
            // 5 padding.
            rootInstance.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Button)).Class("emat-util"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Dynamic("brush.key")),
                    new Setter(TemplatedControl.ForegroundProperty, Dynamic("brush.ink")),
                    new Setter(TemplatedControl.BorderBrushProperty, Dynamic("brush.line")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8d, 8d, 8d, 8d)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8d, 5d, 8d, 5d)),
                    new Setter(TemplatedControl.FontFamilyProperty, Dynamic("font.ui")),
                    new Setter(TemplatedControl.FontSizeProperty, 11.5d),
                }
            });

            // Hover for utility buttons, using the same presenter selector and brush as the other
            // button kinds.
            rootInstance.Add(new Style
            {
                Selector = ButtonPresenter("emat-util", ":pointerover"),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Dynamic("brush.key.hover")),
                }
            });

            // Adopt buttons share the key, line and ink brushes of the utility buttons but use
            // 12-point text and 10 by 6 padding.
            rootInstance.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Button)).Class("emat-adopt"),
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Dynamic("brush.key")),
                    new Setter(TemplatedControl.ForegroundProperty, Dynamic("brush.ink")),
                    new Setter(TemplatedControl.BorderBrushProperty, Dynamic("brush.line")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8d, 8d, 8d, 8d)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10d, 6d, 10d, 6d)),
                    new Setter(TemplatedControl.FontFamilyProperty, Dynamic("font.ui")),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                }
            });

            // Last style added, giving adopt buttons the shared brush.key.hover presenter
            // background on hover. Unlike operation buttons, neither utility nor adopt buttons get
            // a disabled style here.
            rootInstance.Add(new Style
            {
                Selector = ButtonPresenter("emat-adopt", ":pointerover"),
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Dynamic("brush.key.hover")),
                }
            });
        }
    }
}

#pragma warning restore 1591
