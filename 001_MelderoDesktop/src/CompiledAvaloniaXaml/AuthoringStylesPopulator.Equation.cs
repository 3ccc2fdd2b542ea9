#pragma warning disable 1591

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
        /// <summary>
        /// Adds the equation component's styles to rootInstance. The context carries the parent
        /// chain that the dynamic-resource setters below need.
        /// </summary>
        public static void PopulateEquationStyles(IServiceProvider serviceProvider, Styles rootInstance)
        {
            var context = new XamlIlContext.Context<Styles>(serviceProvider, new object[] { NamespaceInfoProvider.Singleton }, "avares://Meldero.Desktop/Resources/Components/Equation.axaml");
            // The root and parent are set before any setter is built, because Resource reads the
            // parent chain through the context when it provides a value.
            context.RootObject = rootInstance;
            context.IntermediateRoot = rootInstance;
            context.PushParent(rootInstance);

            // Builds a type selector and appends each class in turn. For example,
            // Classes(typeof(Button), "eq-tab", "on") selects a Button carrying both eq-tab and
            // on. A name starting with ":", such as ":pointerover", is matched as a pseudo-class.
            Selector Classes(Type type, params string[] classes)
            {
                Selector selector = Selectors.OfType(null, type);
                foreach (var className in classes)
                {
                    selector = Selectors.Class(selector, className);
                }
                return selector;
            }

            // Selects the ContentPresenter named PART_ContentPresenter inside the template of a
            // hovered Button with the class. The hover background therefore goes on the presenter,
            // not on the Button's own Background.
            Selector HoverPresenter(string className) =>
                Selectors.Name(Selectors.OfType(Selectors.Template(Classes(typeof(Button), className, ":pointerover")), typeof(ContentPresenter)), "PART_ContentPresenter");

            // Matches only TextBlocks that are direct children of a Border carrying all the given
            // classes. A TextBlock nested deeper is not styled.
            Selector ChildText(params string[] borderClasses) =>
                Selectors.OfType(Selectors.Child(Classes(typeof(Border), borderClasses)), typeof(TextBlock));

            // A fixed value, taken once when the style is built.
            Setter Value(AvaloniaProperty property, object value) =>
                new Setter { Property = property, Value = value };

            // A setter whose value follows the named resource, so a theme switch restyles the
            // control. The setter is pushed as parent and the target property is set before
            // ProvideValue. Both are undone afterwards, so the next setter starts from the style
            // again.
            Setter Resource(AvaloniaProperty property, string key)
            {
                var setter = new Setter();
                context.PushParent(setter);
                setter.Property = property;
                var extension = new DynamicResourceExtension(key);
                context.ProvideTargetProperty = XamlIlHelpers.SetterValueInfo();
                setter.Value = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                context.PopParent();
                return setter;
            }

            // The style is the parent while fill runs, so Resource setters inside it see the style
            // and then the setter on the chain. The style is added to the root only once it is
            // complete.
            void AddStyle(Selector selector, Action<Style> fill)
            {
                var style = new Style();
                context.PushParent(style);
                style.Selector = selector;
                fill(style);
                context.PopParent();
                rootInstance.Add(style);
            }

            AddStyle(Classes(typeof(Button), "eq-tab"), style =>
            {
                // Colour 0x00FFFFFF has alpha zero. This gives a transparent brush rather than a
                // null one, so the whole tab stays hit-testable.
                style.Add(Value(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
                style.Add(Value(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
                style.Add(Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(11, 11, 11, 11)));
                style.Add(Value(TemplatedControl.PaddingProperty, new Thickness(14, 8, 14, 8)));
                style.Add(Resource(TemplatedControl.FontFamilyProperty, "font.ui"));
                style.Add(Value(TemplatedControl.FontSizeProperty, 13.0));
                style.Add(Value(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
                style.Add(Resource(TemplatedControl.ForegroundProperty, "brush.ink.dim"));
            });

            AddStyle(HoverPresenter("eq-tab"), style =>
            {
                style.Add(Resource(ContentPresenter.BackgroundProperty, "brush.key.press"));
            });

            // The "on" style comes after the base eq-tab style, so its background and foreground
            // win over the base ones. The same order holds for every on, neg, accent and focus
            // style below.
            AddStyle(Classes(typeof(Button), "eq-tab", "on"), style =>
            {
                style.Add(Resource(TemplatedControl.BackgroundProperty, "brush.accent.soft"));
                style.Add(Resource(TemplatedControl.ForegroundProperty, "brush.accent"));
            });

            AddStyle(Classes(typeof(Button), "eq-step"), style =>
            {
                style.Add(Resource(TemplatedControl.BackgroundProperty, "brush.surface"));
                style.Add(Resource(TemplatedControl.BorderBrushProperty, "brush.line"));
                style.Add(Value(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
                style.Add(Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)));
                // A 30 by 30 square with no padding and centred content, so a one-character label
                // sits in the middle.
                style.Add(Value(Layoutable.WidthProperty, 30.0));
                style.Add(Value(Layoutable.HeightProperty, 30.0));
                style.Add(Value(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)));
                style.Add(Value(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
                style.Add(Value(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
                style.Add(Resource(TemplatedControl.FontFamilyProperty, "font.display"));
                style.Add(Value(TemplatedControl.FontSizeProperty, 16.0));
                style.Add(Resource(TemplatedControl.ForegroundProperty, "brush.ink"));
            });

            AddStyle(HoverPresenter("eq-step"), style =>
            {
                style.Add(Resource(ContentPresenter.BackgroundProperty, "brush.key.press"));
            });

            AddStyle(Classes(typeof(Button), "eq-action"), style =>
            {
                style.Add(Resource(TemplatedControl.BackgroundProperty, "brush.accent.soft"));
                style.Add(Resource(TemplatedControl.BorderBrushProperty, "brush.op.border"));
                style.Add(Value(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
                style.Add(Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(9, 9, 9, 9)));
                style.Add(Value(TemplatedControl.PaddingProperty, new Thickness(13, 9, 13, 9)));
                style.Add(Resource(TemplatedControl.FontFamilyProperty, "font.ui"));
                style.Add(Value(TemplatedControl.FontSizeProperty, 13.0));
                style.Add(Value(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
                style.Add(Resource(TemplatedControl.ForegroundProperty, "brush.accent"));
            });

            // The hover presenter takes the same accent.soft brush as the resting button.
            AddStyle(HoverPresenter("eq-action"), style =>
            {
                style.Add(Resource(ContentPresenter.BackgroundProperty, "brush.accent.soft"));
            });

            AddStyle(Classes(typeof(TextBlock), "eq-root-val"), style =>
            {
                style.Add(Resource(TextBlock.FontFamilyProperty, "font.display"));
                style.Add(Value(TextBlock.FontSizeProperty, 23.0));
                style.Add(Value(TextBlock.FontWeightProperty, FontWeight.SemiBold));
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.accent"));
            });

            // Only the foreground changes for negative roots; size and weight still come from the
            // eq-root-val style.
            AddStyle(Classes(typeof(TextBlock), "eq-root-val", "neg"), style =>
            {
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.semantic.negative"));
            });

            AddStyle(Classes(typeof(TextBlock), "eq-root-sub"), style =>
            {
                style.Add(Resource(TextBlock.FontFamilyProperty, "font.mono"));
                style.Add(Value(TextBlock.FontSizeProperty, 12.0));
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.ink.dim"));
            });

            AddStyle(Classes(typeof(TextBlock), "eq-disc-val"), style =>
            {
                style.Add(Resource(TextBlock.FontFamilyProperty, "font.display"));
                style.Add(Value(TextBlock.FontSizeProperty, 34.0));
                style.Add(Value(TextBlock.FontWeightProperty, FontWeight.Bold));
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.accent"));
            });

            AddStyle(Classes(typeof(TextBlock), "eq-disc-val", "neg"), style =>
            {
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.semantic.negative"));
            });

            AddStyle(Classes(typeof(TextBox), "eq-natural"), style =>
            {
                style.Add(Resource(TemplatedControl.FontFamilyProperty, "font.display"));
                style.Add(Value(TemplatedControl.FontSizeProperty, 30.0));
                style.Add(Resource(TemplatedControl.ForegroundProperty, "brush.ink"));
                style.Add(Resource(TemplatedControl.BackgroundProperty, "brush.surface"));
                style.Add(Resource(TemplatedControl.BorderBrushProperty, "brush.line"));
                style.Add(Value(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
                style.Add(Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(11, 11, 11, 11)));
                style.Add(Value(TemplatedControl.PaddingProperty, new Thickness(18, 16, 18, 16)));
            });

            // A fixed 48 by 38 cell. TextAlignment centres the text itself as well as the content
            // area.
            AddStyle(Classes(typeof(TextBox), "eq-cell"), style =>
            {
                style.Add(Value(Layoutable.WidthProperty, 48.0));
                style.Add(Value(Layoutable.HeightProperty, 38.0));
                style.Add(Value(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)));
                style.Add(Resource(TemplatedControl.FontFamilyProperty, "font.display"));
                style.Add(Value(TemplatedControl.FontSizeProperty, 16.0));
                style.Add(Resource(TemplatedControl.ForegroundProperty, "brush.ink"));
                style.Add(Resource(TemplatedControl.BackgroundProperty, "brush.surface"));
                style.Add(Resource(TemplatedControl.BorderBrushProperty, "brush.line"));
                style.Add(Value(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
                style.Add(Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(9, 9, 9, 9)));
                style.Add(Value(TextBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
                style.Add(Value(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center));
                style.Add(Value(TextBox.TextAlignmentProperty, TextAlignment.Center));
            });

            // Focus only thickens the border from 1 to 1.5 and turns it to the accent. A cell that
            // is both focused and neg keeps both effects, since neg sets only the foreground.
            AddStyle(Classes(typeof(TextBox), "eq-cell", ":focus"), style =>
            {
                style.Add(Resource(TemplatedControl.BorderBrushProperty, "brush.accent"));
                style.Add(Value(TemplatedControl.BorderThicknessProperty, new Thickness(1.5, 1.5, 1.5, 1.5)));
            });

            AddStyle(Classes(typeof(TextBox), "eq-cell", "neg"), style =>
            {
                style.Add(Resource(TemplatedControl.ForegroundProperty, "brush.semantic.negative"));
            });

            AddStyle(Classes(typeof(Border), "eq-mcell"), style =>
            {
                style.Add(Value(Layoutable.WidthProperty, 40.0));
                style.Add(Value(Layoutable.HeightProperty, 32.0));
                style.Add(Resource(Border.BackgroundProperty, "brush.surface"));
                style.Add(Resource(Border.BorderBrushProperty, "brush.line"));
                style.Add(Value(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
                style.Add(Value(Border.CornerRadiusProperty, new CornerRadius(7, 7, 7, 7)));
            });

            AddStyle(ChildText("eq-mcell"), style =>
            {
                style.Add(Value(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
                style.Add(Value(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
                style.Add(Resource(TextBlock.FontFamilyProperty, "font.display"));
                style.Add(Value(TextBlock.FontSizeProperty, 14.0));
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.ink"));
            });

            // The neg class goes on the Border, not on the TextBlock. This selects
            // Border.eq-mcell.neg > TextBlock.
            AddStyle(ChildText("eq-mcell", "neg"), style =>
            {
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.semantic.negative"));
            });

            AddStyle(Classes(typeof(Border), "eq-disc-chip"), style =>
            {
                style.Add(Resource(Border.BackgroundProperty, "brush.surface"));
                style.Add(Resource(Border.BorderBrushProperty, "brush.line"));
                style.Add(Value(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
                style.Add(Value(Border.CornerRadiusProperty, new CornerRadius(11, 11, 11, 11)));
                style.Add(Value(Decorator.PaddingProperty, new Thickness(13, 11, 13, 11)));
            });

            AddStyle(Classes(typeof(Border), "eq-disc-chip", "on"), style =>
            {
                style.Add(Resource(Border.BackgroundProperty, "brush.accent.soft"));
                style.Add(Resource(Border.BorderBrushProperty, "brush.op.border"));
            });

            // Built without AddStyle because it holds only fixed values and needs no parent chain.
            // It sets a thickness but no brush or background; those come from the good, warn or
            // info style.
            var verdict = new Style();
            verdict.Selector = Classes(typeof(Border), "eq-verdict");
            verdict.Add(Value(Border.CornerRadiusProperty, new CornerRadius(13, 13, 13, 13)));
            verdict.Add(Value(Decorator.PaddingProperty, new Thickness(16, 13, 16, 13)));
            verdict.Add(Value(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
            rootInstance.Add(verdict);

            AddStyle(Classes(typeof(Border), "eq-verdict", "good"), style =>
            {
                style.Add(Resource(Border.BackgroundProperty, "brush.accent.soft"));
                style.Add(Resource(Border.BorderBrushProperty, "brush.op.border"));
            });

            AddStyle(Classes(typeof(Border), "eq-verdict", "warn"), style =>
            {
                style.Add(Resource(Border.BackgroundProperty, "brush.surface"));
                style.Add(Resource(Border.BorderBrushProperty, "brush.line"));
            });

            AddStyle(Classes(typeof(Border), "eq-verdict", "info"), style =>
            {
                style.Add(Resource(Border.BackgroundProperty, "brush.surface"));
                style.Add(Resource(Border.BorderBrushProperty, "brush.line"));
            });

            // A radius of 11 is half of the 22 side, so the number sits in a circle.
            AddStyle(Classes(typeof(Border), "eq-step-num"), style =>
            {
                style.Add(Value(Layoutable.WidthProperty, 22.0));
                style.Add(Value(Layoutable.HeightProperty, 22.0));
                style.Add(Value(Border.CornerRadiusProperty, new CornerRadius(11, 11, 11, 11)));
                style.Add(Resource(Border.BackgroundProperty, "brush.accent.soft"));
            });

            AddStyle(ChildText("eq-step-num"), style =>
            {
                style.Add(Value(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
                style.Add(Value(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
                style.Add(Resource(TextBlock.FontFamilyProperty, "font.display"));
                style.Add(Value(TextBlock.FontSizeProperty, 12.0));
                style.Add(Value(TextBlock.FontWeightProperty, FontWeight.SemiBold));
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.accent"));
            });

            AddStyle(Classes(typeof(TextBlock), "eq-imag"), style =>
            {
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.plot.series.2"));
            });

            AddStyle(Classes(typeof(Border), "eq-mult"), style =>
            {
                style.Add(Resource(Border.BackgroundProperty, "brush.surface"));
                style.Add(Resource(Border.BorderBrushProperty, "brush.line"));
                style.Add(Value(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
                style.Add(Value(Border.CornerRadiusProperty, new CornerRadius(7, 7, 7, 7)));
                style.Add(Value(Decorator.PaddingProperty, new Thickness(8, 4, 8, 4)));
            });

            AddStyle(ChildText("eq-mult"), style =>
            {
                style.Add(Resource(TextBlock.FontFamilyProperty, "font.ui"));
                style.Add(Value(TextBlock.FontSizeProperty, 11.0));
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.ink.dim"));
            });

            AddStyle(Classes(typeof(Border), "eq-pill"), style =>
            {
                style.Add(Resource(Border.BackgroundProperty, "brush.accent.soft"));
                style.Add(Value(Border.CornerRadiusProperty, new CornerRadius(7, 7, 7, 7)));
                style.Add(Value(Decorator.PaddingProperty, new Thickness(8, 4, 8, 4)));
            });

            AddStyle(ChildText("eq-pill"), style =>
            {
                style.Add(Resource(TextBlock.FontFamilyProperty, "font.mono"));
                style.Add(Value(TextBlock.FontSizeProperty, 11.0));
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.accent"));
            });

            AddStyle(Classes(typeof(Border), "eq-rootlabel"), style =>
            {
                style.Add(Resource(Border.BackgroundProperty, "brush.accent.soft"));
                style.Add(Value(Border.CornerRadiusProperty, new CornerRadius(7, 7, 7, 7)));
                style.Add(Value(Decorator.PaddingProperty, new Thickness(9, 5, 9, 5)));
                style.Add(Value(Layoutable.MinWidthProperty, 30.0));
            });

            AddStyle(ChildText("eq-rootlabel"), style =>
            {
                style.Add(Value(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
                style.Add(Resource(TextBlock.FontFamilyProperty, "font.display"));
                style.Add(Value(TextBlock.FontSizeProperty, 13.0));
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.accent"));
            });

            AddStyle(Classes(typeof(Border), "eq-hint"), style =>
            {
                style.Add(Resource(Border.BackgroundProperty, "brush.accent.soft"));
                style.Add(Resource(Border.BorderBrushProperty, "brush.op.border"));
                style.Add(Value(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
                style.Add(Value(Border.CornerRadiusProperty, new CornerRadius(11, 11, 11, 11)));
                style.Add(Value(Decorator.PaddingProperty, new Thickness(14, 11, 14, 11)));
            });

            AddStyle(Classes(typeof(TextBlock), "eq-var-val"), style =>
            {
                style.Add(Resource(TextBlock.FontFamilyProperty, "font.mono"));
                style.Add(Value(TextBlock.FontSizeProperty, 13.0));
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.ink.dim"));
            });

            AddStyle(Classes(typeof(TextBlock), "eq-var-val", "accent"), style =>
            {
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.accent"));
            });

            AddStyle(Classes(typeof(TextBlock), "eq-var-val", "neg"), style =>
            {
                style.Add(Resource(TextBlock.ForegroundProperty, "brush.semantic.negative"));
            });

            // Pops the root pushed at the start, so every push above is matched by a pop.
            context.PopParent();
            if ((object)rootInstance is StyledElement styledElement)
            {
                NameScope.SetNameScope(styledElement, context.AvaloniaNameScope);
            }
            // Completes the name scope once all the styles are in.
            context.AvaloniaNameScope.Complete();
        }
    }
}

#pragma warning restore 1591
