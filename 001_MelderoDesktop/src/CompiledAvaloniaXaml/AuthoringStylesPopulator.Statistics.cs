using System;
using System.Globalization;
using Avalonia;
using Avalonia.Animation;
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
        /// <summary>
        /// Adds the statistics styles. Unlike the equation styles, these are built without a XAML
        /// context, and the resource extensions are placed straight in the setters.
        /// </summary>
        public static void PopulateStatisticsStyles(IServiceProvider serviceProvider, Styles obj)
        {
            // Blinks a caret Border: it is visible for the first half of each cycle and hidden for
            // the second.
            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Border)).Class("stat-caret"),
                Animations =
                {
                    new Animation
                    {
                        // 11,000,000 ticks of 100 ns is 1.1 s per cycle, so the caret is on for
                        // about 0.55 s and off for 0.55 s, repeated without end. The drop from 1
                        // to 0 between 50% and 51% takes 1% of the cycle, or 11 ms, so the caret
                        // blinks rather than fades.
                        Duration = TimeSpan.FromTicks(11000000L),
                        IterationCount = IterationCount.Parse("INFINITE"),
                        Children =
                        {
                            new KeyFrame
                            {
                                // Cues are parsed with the invariant culture so that "50%" reads
                                // the same under any locale.
                                Cue = Cue.Parse("0%", CultureInfo.InvariantCulture),
                                Setters = { new Setter { Property = Visual.OpacityProperty, Value = 1d } }
                            },
                            new KeyFrame
                            {
                                Cue = Cue.Parse("50%", CultureInfo.InvariantCulture),
                                Setters = { new Setter { Property = Visual.OpacityProperty, Value = 1d } }
                            },
                            new KeyFrame
                            {
                                Cue = Cue.Parse("51%", CultureInfo.InvariantCulture),
                                Setters = { new Setter { Property = Visual.OpacityProperty, Value = 0d } }
                            },
                            new KeyFrame
                            {
                                Cue = Cue.Parse("100%", CultureInfo.InvariantCulture),
                                Setters = { new Setter { Property = Visual.OpacityProperty, Value = 0d } }
                            }
                        }
                    }
                }
            });

            // 16777215u is 0x00FFFFFF, with alpha zero. The tab's background is transparent, so it
            // shows only the hover and on-state colours.
            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Button)).Class("stat-tab"),
                Setters =
                {
                    new Setter { Property = TemplatedControl.BackgroundProperty, Value = new ImmutableSolidColorBrush(16777215u) },
                    new Setter { Property = TemplatedControl.BorderThicknessProperty, Value = new Thickness(0d, 0d, 0d, 0d) },
                    new Setter { Property = TemplatedControl.CornerRadiusProperty, Value = new CornerRadius(11d, 11d, 11d, 11d) },
                    new Setter { Property = TemplatedControl.PaddingProperty, Value = new Thickness(15d, 9d, 15d, 9d) },
                    new Setter { Property = TemplatedControl.FontFamilyProperty, Value = new DynamicResourceExtension("font.ui") },
                    new Setter { Property = TemplatedControl.FontSizeProperty, Value = 13d },
                    new Setter { Property = TemplatedControl.FontWeightProperty, Value = FontWeight.SemiBold },
                    new Setter { Property = TemplatedControl.ForegroundProperty, Value = new DynamicResourceExtension("brush.ink.dim") }
                }
            });

            // The hover colour goes on the template's PART_ContentPresenter, as it does for the
            // equation tabs.
            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Button)).Class("stat-tab").Class(":pointerover")
                    .Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter"),
                Setters =
                {
                    new Setter { Property = ContentPresenter.BackgroundProperty, Value = new DynamicResourceExtension("brush.key.press") }
                }
            });

            // This follows the base stat-tab style so that its background and foreground take
            // precedence. The same order holds for the chip, val and distitem states below.
            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Button)).Class("stat-tab").Class("on"),
                Setters =
                {
                    new Setter { Property = TemplatedControl.BackgroundProperty, Value = new DynamicResourceExtension("brush.accent.soft") },
                    new Setter { Property = TemplatedControl.ForegroundProperty, Value = new DynamicResourceExtension("brush.accent") }
                }
            });

            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Button)).Class("stat-chip"),
                Setters =
                {
                    new Setter { Property = TemplatedControl.BackgroundProperty, Value = new DynamicResourceExtension("brush.key") },
                    new Setter { Property = TemplatedControl.BorderBrushProperty, Value = new DynamicResourceExtension("brush.line") },
                    new Setter { Property = TemplatedControl.BorderThicknessProperty, Value = new Thickness(1d, 1d, 1d, 1d) },
                    new Setter { Property = TemplatedControl.CornerRadiusProperty, Value = new CornerRadius(9d, 9d, 9d, 9d) },
                    new Setter { Property = TemplatedControl.PaddingProperty, Value = new Thickness(12d, 7d, 12d, 7d) },
                    new Setter { Property = TemplatedControl.FontFamilyProperty, Value = new DynamicResourceExtension("font.ui") },
                    new Setter { Property = TemplatedControl.FontSizeProperty, Value = 12.5d },
                    new Setter { Property = TemplatedControl.FontWeightProperty, Value = FontWeight.SemiBold },
                    new Setter { Property = TemplatedControl.ForegroundProperty, Value = new DynamicResourceExtension("brush.ink") }
                }
            });

            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Button)).Class("stat-chip").Class("on"),
                Setters =
                {
                    new Setter { Property = TemplatedControl.BackgroundProperty, Value = new DynamicResourceExtension("brush.accent.soft") },
                    new Setter { Property = TemplatedControl.ForegroundProperty, Value = new DynamicResourceExtension("brush.accent") },
                    new Setter { Property = TemplatedControl.BorderBrushProperty, Value = new DynamicResourceExtension("brush.op.border") }
                }
            });

            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(TextBlock)).Class("stat-lab"),
                Setters =
                {
                    new Setter { Property = TextBlock.FontFamilyProperty, Value = new DynamicResourceExtension("font.mono") },
                    new Setter { Property = TextBlock.FontSizeProperty, Value = 11d },
                    new Setter { Property = TextBlock.ForegroundProperty, Value = new DynamicResourceExtension("brush.ink.dim") }
                }
            });

            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(TextBlock)).Class("stat-val"),
                Setters =
                {
                    new Setter { Property = TextBlock.FontFamilyProperty, Value = new DynamicResourceExtension("font.display") },
                    new Setter { Property = TextBlock.FontSizeProperty, Value = 20d },
                    new Setter { Property = TextBlock.ForegroundProperty, Value = new DynamicResourceExtension("brush.ink") }
                }
            });

            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(TextBlock)).Class("stat-val").Class("accent"),
                Setters =
                {
                    new Setter { Property = TextBlock.ForegroundProperty, Value = new DynamicResourceExtension("brush.accent") }
                }
            });

            // Both accent and neg change only the foreground. If a block has both classes, neg is
            // added later and wins.
            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(TextBlock)).Class("stat-val").Class("neg"),
                Setters =
                {
                    new Setter { Property = TextBlock.ForegroundProperty, Value = new DynamicResourceExtension("brush.semantic.negative") }
                }
            });

            // This selector has no stat- class. It reddens the template border of every TextBox in
            // the application that carries the error class.
            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(TextBox)).Class("error")
                    .Template().OfType(typeof(Border)).Name("PART_BorderElement"),
                Setters =
                {
                    new Setter { Property = Border.BorderBrushProperty, Value = new DynamicResourceExtension("brush.semantic.negative") }
                }
            });

            // The item stretches across its container while its content stays left, so the items
            // share one left edge.
            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Button)).Class("stat-distitem"),
                Setters =
                {
                    new Setter { Property = TemplatedControl.BackgroundProperty, Value = new ImmutableSolidColorBrush(16777215u) },
                    new Setter { Property = TemplatedControl.BorderThicknessProperty, Value = new Thickness(0d, 0d, 0d, 0d) },
                    new Setter { Property = TemplatedControl.CornerRadiusProperty, Value = new CornerRadius(10d, 10d, 10d, 10d) },
                    new Setter { Property = TemplatedControl.PaddingProperty, Value = new Thickness(11d, 9d, 11d, 9d) },
                    new Setter { Property = Layoutable.HorizontalAlignmentProperty, Value = HorizontalAlignment.Stretch },
                    new Setter { Property = ContentControl.HorizontalContentAlignmentProperty, Value = HorizontalAlignment.Left },
                    new Setter { Property = TemplatedControl.FontFamilyProperty, Value = new DynamicResourceExtension("font.ui") },
                    new Setter { Property = TemplatedControl.FontSizeProperty, Value = 13d },
                    new Setter { Property = TemplatedControl.FontWeightProperty, Value = FontWeight.SemiBold },
                    new Setter { Property = TemplatedControl.ForegroundProperty, Value = new DynamicResourceExtension("brush.ink.dim") }
                }
            });

            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Button)).Class("stat-distitem").Class(":pointerover")
                    .Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter"),
                Setters =
                {
                    new Setter { Property = ContentPresenter.BackgroundProperty, Value = new DynamicResourceExtension("brush.key.press") }
                }
            });

            obj.Add(new Style
            {
                Selector = Selectors.OfType(null, typeof(Button)).Class("stat-distitem").Class("on"),
                Setters =
                {
                    new Setter { Property = TemplatedControl.BackgroundProperty, Value = new DynamicResourceExtension("brush.accent.soft") },
                    new Setter { Property = TemplatedControl.ForegroundProperty, Value = new DynamicResourceExtension("brush.accent") }
                }
            });
        }
    }
}
