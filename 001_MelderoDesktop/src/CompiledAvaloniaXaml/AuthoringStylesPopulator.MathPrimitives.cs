/*
 * Builds Avalonia styles for six math presenter controls: one gives them a display font and makes
 * them focusable, and a second draws an accent border while they have visible keyboard focus. Both
 * selectors come from the same type list, and CreateStyles wraps the pair in a fresh Styles
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Meldero.Desktop.Controls.MathPrimitives;

namespace CompiledAvaloniaXaml {
    public partial class AuthoringStylesPopulator {
        /// <summary>
        /// Both selectors are built from this list, so a presenter type added here gets both the
        /// base and the focus style.
        /// </summary>
        private static readonly Type[] MathPresenterTypes =
        {
            typeof(FracPresenter),
            typeof(RootPresenter),
            typeof(SupSubPresenter),
            typeof(IntegralPresenter),
            typeof(BigOpPresenter),
            typeof(MatrixPresenter)
        };

        public static void PopulateMathPrimitiveStyles(IServiceProvider serviceProvider, Styles styles) {
            // FracPresenter, RootPresenter, SupSubPresenter, IntegralPresenter, BigOpPresenter, MatrixPresenter
            var presenterStyle = new Style
            {
                Selector = Selectors.Or((IReadOnlyList<Selector>)MathPresenterTypes
                    .Select(type => Selectors.OfType(null, type))
                    .ToList())
            };
            // The static resource is looked up once here through the service provider, so later
            // changes to "font.display" do not reach these presenters.
            presenterStyle.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty,
                new StaticResourceExtension("font.display").ProvideValue(serviceProvider)));
            // The focus style below only applies to controls that can take focus.
            presenterStyle.Setters.Add(new Setter(InputElement.FocusableProperty, true));
            styles.Add(presenterStyle);

            // ...:focus-visible
            var focusStyle = new Style
            {
                Selector = Selectors.Or((IReadOnlyList<Selector>)MathPresenterTypes
                    .Select(type => Selectors.Class(Selectors.OfType(null, type), ":focus-visible"))
                    .ToList())
            };
            // A dynamic resource keeps following "brush.accent" if the resource is replaced later.
            focusStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty,
                new DynamicResourceExtension("brush.accent").ProvideValue(serviceProvider)));
            focusStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2d, 2d, 2d, 2d)));
            styles.Add(focusStyle);
        }

        /// <summary>
        /// Returns a new collection holding the presenter style and then the focus style.
        /// </summary>
        public static Styles CreateStyles(IServiceProvider serviceProvider) {
            var styles = new Styles();
            PopulateMathPrimitiveStyles(serviceProvider, styles);
            return styles;
        }
    }
}
