/*
 * Builds the Avalonia style rules for a calculator-like display panel: a rounded screen Border,
 * small annunciator labels with an "on" state, a right-aligned expression line, a large result
 * line, and secondary rows with a "strong" variant. PopulateDisplayStyles appends seven Style
 * objects to a Styles collection the caller supplies, and CreateDisplayStyles and
 * CreateKeycapStyles each wrap a populate method around a fresh collection. The XamlIl context
 * keeps a stack of the objects under construction. Every PushParent is matched by a PopParent, so
 * that markup extensions can see which setter they are filling. Colours and fonts come from
 * dynamic resource keys, so the values follow whatever resources are in scope when the style is
 * applied.
 */
#pragma warning disable CS8019 // Ignore top level usings, if not enabled

global using global::Avalonia;
global using global::Avalonia.Controls;
global using global::Avalonia.Dialogs;
global using global::Avalonia.Input;
global using global::Avalonia.Interactivity;
global using global::Avalonia.Media;
global using global::Avalonia.Media.Imaging;
global using XamlIl = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers;
global using global::System;
namespace CompiledAvaloniaXaml
{
    public partial class AuthoringStylesPopulator
    {
        /// <summary>
        /// Returns a new collection on every call, filled by PopulateKeycapStyles. Callers never share an
        /// instance.
        /// </summary>
        public static global::Avalonia.Styling.Styles CreateKeycapStyles (global::System.IServiceProvider sp)
        {
            // The service provider is passed through unchanged, so markup extensions inside the
            // populate step resolve services from the caller's provider.
            var resolver = sp;
            var rv = new global::Avalonia.Styling.Styles();
            // The collection is filled before it is returned, so the caller never sees a partly
            // built Styles object.
            PopulateKeycapStyles(resolver, rv);
            return rv;
        }
        /// <summary>
        /// Appends to the given collection rather than clearing it. Each call adds seven new Style
        /// objects in a fixed order, so calling it twice on the same collection leaves two full
        /// sets. The order matters because later matching styles take precedence over earlier ones.
        /// </summary>
        public static void PopulateDisplayStyles (global::System.IServiceProvider sp, global::Avalonia.Styling.Styles styles)
        {
            var resolver = sp;
            // The context carries the namespace provider and the resource URI of the source
            // document. Extensions that ask for a base URI or type namespaces get their answers
            // from here.
            var __c_ = new XamlIlContext.Context<Avalonia.Styling.Styles>(resolver, new object[]{NamespaceInfoProvider.Singleton}
, "avares://Meldero.Desktop/Resources/Components/Display.axaml");
            // Both RootObject and IntermediateRoot point at the caller's collection, so any
            // extension asking for the root object receives the Styles being filled, not a new
            // one.
            var it = __c_.RootObject = styles;
            __c_.IntermediateRoot = styles;
            var __parent_0 = it;
            // The root goes onto the parent stack first and stays there until after the last style
            // is added. Every style and setter pushed above it is popped before the next sibling
            // is built.
            __c_.PushParent(__parent_0);
            // Each block below adds its Style to the root through a local alias, and the alias is
            // the same object as it.
            var __tmp = it;
            {
                var __style = new global::Avalonia.Styling.Style();
                var __parent_1 = __style;
                __c_.PushParent(__parent_1);
                // Matches Border elements that carry the "display-surface" class. OfType matches
                // the exact type, so a control deriving from Border does not match this selector.
                __style.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "display-surface");
                var __tmp_1 = __style;
                var __tmp_2 = __style;
                // This setter is built step by step rather than with an initializer because its
                // value comes from a markup extension. The setter must be on the parent stack
                // while the extension runs.
                var __setter = new global::Avalonia.Styling.Setter();
                var __parent_2 = __setter;
                __c_.PushParent(__parent_2);
                __setter.Property = Avalonia.Controls.Border.BackgroundProperty;
                var __tmp_3 = __setter;
                var __binding_4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.screen");
                var __resolver_6 = __c_;
                // The target property is set to the setter's Value slot just for this ProvideValue
                // call. It tells the dynamic resource extension it is producing a setter value, so
                // it returns a value that tracks the "brush.screen" key instead of a one-time
                // lookup.
                __c_.ProvideTargetProperty = XamlIlHelpers.SetterValueInfo();
                var __value_15 = __binding_4.ProvideValue((global::System.IServiceProvider)__resolver_6);
                // Clearing the target straight after keeps the next extension from seeing a stale
                // target that belongs to a different setter.
                __c_.ProvideTargetProperty = null;
                __tmp_3.Value = __value_15;
                __c_.PopParent();
                // The setter is added only after its value is filled and it is popped. As a result
                // the style never holds a setter whose Value is still unset.
                __tmp_2.Add(__setter);
                // Setters with literal values need no context, so they are created and added in
                // one expression without touching the parent stack.
                __tmp_1.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.Border.CornerRadiusProperty,
                    Value = (new global::Avalonia.CornerRadius(20.0,20.0,20.0,20.0))
                });
                // Thickness takes left, top, right, bottom, so the padding is 26 on three sides
                // and 22 at the bottom, which gives 4 units less space below the content.
                __tmp_1.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.Decorator.PaddingProperty,
                    Value = (new global::Avalonia.Thickness(26.0,26.0,26.0,22.0))
                });
                // The shadow string is parsed once per populate call. It reads as inset with zero
                // offsets and zero blur and a spread of 1, which draws a one-unit line just inside
                // the rounded edge rather than a cast shadow.
                __tmp_1.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.Border.BoxShadowProperty,
                    Value = (global::Avalonia.Media.BoxShadows.Parse("inset 0 0 0 1 #16000000"))
                });
                // The style is popped before being added, so the stack is back to just the root
                // when the next block starts.
                __c_.PopParent();
                __tmp.Add(__style);
            }
            // The lone semicolons after each block are empty statements and do nothing.
            ;
            var __parent_3 = it;
            var __tmp_4 = it;
            {
                var __style_1 = new global::Avalonia.Styling.Style();
                var __parent_4 = __style_1;
                __c_.PushParent(__parent_4);
                // Matches TextBlock elements with the "annunciator" class. This is the base look
                // that the annunciator "on" style further down builds on.
                __style_1.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.TextBlock)), "annunciator");
                var __tmp_5 = __style_1;
                var __tmp_6 = __style_1;
                var __setter_1 = new global::Avalonia.Styling.Setter();
                var __parent_5 = __setter_1;
                __c_.PushParent(__parent_5);
                __setter_1.Property = Avalonia.Controls.TextBlock.FontFamilyProperty;
                var __tmp_7 = __setter_1;
                var __binding_6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"font.ui");
                var __resolver_9 = __c_;
                __c_.ProvideTargetProperty = XamlIlHelpers.SetterValueInfo();
                var __value_16 = __binding_6.ProvideValue((global::System.IServiceProvider)__resolver_9);
                __c_.ProvideTargetProperty = null;
                __tmp_7.Value = __value_16;
                __c_.PopParent();
                __tmp_6.Add(__setter_1);
                __tmp_5.Add(new global::Avalonia.Styling.Setter() {
                    // The size works with the letter spacing set below: 1.47 divided by 10.5 is
                    // 0.14, so the spacing is 14% of the font size.
                    Property = Avalonia.Controls.TextBlock.FontSizeProperty,
                    Value = 10.5
                });
                __tmp_5.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.FontWeightProperty,
                    Value = (global::Avalonia.Media.FontWeight.SemiBold)
                });
                __tmp_5.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.LetterSpacingProperty,
                    Value = 1.47
                });
                var __setter_2 = new global::Avalonia.Styling.Setter();
                var __parent_6 = __setter_2;
                __c_.PushParent(__parent_6);
                __setter_2.Property = Avalonia.Controls.TextBlock.ForegroundProperty;
                var __tmp_8 = __setter_2;
                // The dim ink brush is the resting colour. The combined "annunciator" plus "on"
                // style replaces it with the accent brush.
                var __binding_10 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.ink.dim");
                var __resolver_12 = __c_;
                __c_.ProvideTargetProperty = XamlIlHelpers.SetterValueInfo();
                var __value_17 = __binding_10.ProvideValue((global::System.IServiceProvider)__resolver_12);
                __c_.ProvideTargetProperty = null;
                __tmp_8.Value = __value_17;
                __c_.PopParent();
                __tmp_6.Add(__setter_2);
                // Two pops happen here in sequence: the setter was popped just above, and this one
                // removes the annunciator style, leaving the root on top again.
                __c_.PopParent();
                __tmp_4.Add(__style_1);
            }
            ;
            var __parent_7 = it;
            var __tmp_9 = it;
            {
                var __style_2 = new global::Avalonia.Styling.Style();
                var __parent_8 = __style_2;
                __c_.PushParent(__parent_8);
                // Chaining two Class selectors means an element needs both "annunciator" and "on"
                // to match. The style must stay after the base annunciator style: Avalonia
                // resolves overlapping styles by order rather than selector specificity, so this
                // one's Foreground and Bold weight win only because they come later.
                __style_2.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.TextBlock)), "annunciator"), "on");
                var __tmp_10 = __style_2;
                var __tmp_11 = __style_2;
                var __setter_3 = new global::Avalonia.Styling.Setter();
                var __parent_9 = __setter_3;
                __c_.PushParent(__parent_9);
                __setter_3.Property = Avalonia.Controls.TextBlock.ForegroundProperty;
                var __tmp_12 = __setter_3;
                // The accent brush is looked up dynamically like the others, so a change to the
                // "brush.accent" resource reaches lit annunciators without rebuilding the styles.
                var __binding_13 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.accent");
                var __resolver_16 = __c_;
                __c_.ProvideTargetProperty = XamlIlHelpers.SetterValueInfo();
                var __value_18 = __binding_13.ProvideValue((global::System.IServiceProvider)__resolver_16);
                __c_.ProvideTargetProperty = null;
                __tmp_12.Value = __value_18;
                __c_.PopParent();
                __tmp_11.Add(__setter_3);
                __tmp_10.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.FontWeightProperty,
                    Value = (global::Avalonia.Media.FontWeight.Bold)
                });
                __c_.PopParent();
                __tmp_9.Add(__style_2);
            }
            ;
            var __parent_10 = it;
            var __tmp_13 = it;
            {
                var __style_3 = new global::Avalonia.Styling.Style();
                var __parent_11 = __style_3;
                __c_.PushParent(__parent_11);
                // Matches TextBlock elements with the "expression" class: a 22-unit,
                // right-aligned, single-line text in the display font.
                __style_3.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.TextBlock)), "expression");
                var __tmp_14 = __style_3;
                var __tmp_15 = __style_3;
                var __setter_4 = new global::Avalonia.Styling.Setter();
                var __parent_12 = __setter_4;
                __c_.PushParent(__parent_12);
                __setter_4.Property = Avalonia.Controls.TextBlock.FontFamilyProperty;
                var __tmp_16 = __setter_4;
                var __binding_16 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"font.display");
                var __resolver_19 = __c_;
                __c_.ProvideTargetProperty = XamlIlHelpers.SetterValueInfo();
                var __value_19 = __binding_16.ProvideValue((global::System.IServiceProvider)__resolver_19);
                __c_.ProvideTargetProperty = null;
                __tmp_16.Value = __value_19;
                __c_.PopParent();
                __tmp_15.Add(__setter_4);
                __tmp_14.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.FontSizeProperty,
                    Value = (22.0)
                });
                __tmp_14.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.FontWeightProperty,
                    Value = (global::Avalonia.Media.FontWeight.Normal)
                });
                // The alias refers to the same Style object as the one receiving the other
                // setters. The font-features setter added through it lands in the same style,
                // after the alignment setter.
                var __tmp_17 = __tmp_14;
                var __setter_5 = new global::Avalonia.Styling.Setter();
                var __parent_13 = __setter_5;
                __c_.PushParent(__parent_13);
                __setter_5.Property = Avalonia.Controls.TextBlock.ForegroundProperty;
                var __tmp_18 = __setter_5;
                var __binding_19 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.ink.dim");
                var __resolver_22 = __c_;
                __c_.ProvideTargetProperty = XamlIlHelpers.SetterValueInfo();
                var __value_20 = __binding_19.ProvideValue((global::System.IServiceProvider)__resolver_22);
                __c_.ProvideTargetProperty = null;
                __tmp_18.Value = __value_20;
                __c_.PopParent();
                __tmp_15.Add(__setter_5);
                __tmp_14.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.TextAlignmentProperty,
                    Value = (global::Avalonia.Media.TextAlignment.Right)
                });
                // The property is set in the initializer, but the value is attached later because
                // it is a collection that has to be filled first.
                var __setter_6 = new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.FontFeaturesProperty
                };
                // One feature collection is created per populate call and shared by every
                // TextBlock the style applies to. "+tnum" requests OpenType tabular figures, so
                // each digit takes the same width and right-aligned numbers stay lined up as they
                // change.
                var __ic = new global::Avalonia.Media.FontFeatureCollection();
                (__ic as global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.FontFeature>).Capacity = 1;
                (__ic as global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.FontFeature>).Add(global::Avalonia.Media.FontFeature.Parse("+tnum"));
                __setter_6.Value = __ic;
                __tmp_17.Add(__setter_6);
                // NoWrap keeps a long expression on a single line rather than breaking it across
                // several.
                __tmp_14.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.TextWrappingProperty,
                    Value = (global::Avalonia.Media.TextWrapping.NoWrap)
                });
                __c_.PopParent();
                __tmp_13.Add(__style_3);
            }
            ;
            var __parent_14 = it;
            var __tmp_19 = it;
            {
                var __style_4 = new global::Avalonia.Styling.Style();
                var __parent_15 = __style_4;
                __c_.PushParent(__parent_15);
                // Matches TextBlock elements with the "hero-result" class: the largest text in the
                // panel, right-aligned like the expression line.
                __style_4.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.TextBlock)), "hero-result");
                var __tmp_20 = __style_4;
                var __tmp_21 = __style_4;
                var __setter_7 = new global::Avalonia.Styling.Setter();
                var __parent_16 = __setter_7;
                __c_.PushParent(__parent_16);
                __setter_7.Property = Avalonia.Controls.TextBlock.FontFamilyProperty;
                var __tmp_22 = __setter_7;
                var __binding_22 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"font.display");
                var __resolver_25 = __c_;
                __c_.ProvideTargetProperty = XamlIlHelpers.SetterValueInfo();
                var __value_21 = __binding_22.ProvideValue((global::System.IServiceProvider)__resolver_25);
                __c_.ProvideTargetProperty = null;
                __tmp_22.Value = __value_21;
                __c_.PopParent();
                __tmp_21.Add(__setter_7);
                __tmp_20.Add(new global::Avalonia.Styling.Setter() {
                    // At 66 units this is three times the expression size of 22.
                    Property = Avalonia.Controls.TextBlock.FontSizeProperty,
                    Value = (66.0)
                });
                __tmp_20.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.FontWeightProperty,
                    Value = (global::Avalonia.Media.FontWeight.Normal)
                });
                var __tmp_23 = __tmp_20;
                var __setter_8 = new global::Avalonia.Styling.Setter();
                var __parent_17 = __setter_8;
                __c_.PushParent(__parent_17);
                __setter_8.Property = Avalonia.Controls.TextBlock.ForegroundProperty;
                var __tmp_24 = __setter_8;
                // Unlike the expression and sub-row lines, the result uses the full "brush.ink"
                // brush rather than the dim one.
                var __binding_25 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.ink");
                var __resolver_28 = __c_;
                __c_.ProvideTargetProperty = XamlIlHelpers.SetterValueInfo();
                var __value_22 = __binding_25.ProvideValue((global::System.IServiceProvider)__resolver_28);
                __c_.ProvideTargetProperty = null;
                __tmp_24.Value = __value_22;
                __c_.PopParent();
                __tmp_21.Add(__setter_8);
                __tmp_20.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.TextAlignmentProperty,
                    Value = (global::Avalonia.Media.TextAlignment.Right)
                });
                // Negative spacing tightens the glyphs: -1.32 divided by 66 is -0.02, so each gap
                // shrinks by 2% of the font size.
                __tmp_20.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.LetterSpacingProperty,
                    Value = -1.32
                });
                // A line height equal to the font size, both 66, makes the line box no taller than
                // the text, with no extra leading above or below.
                __tmp_20.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.LineHeightProperty,
                    Value = 66.0
                });
                var __tmp_25 = __tmp_20;
                var __setter_9 = new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.FontFeaturesProperty
                };
                // The whole string "+tnum +ss01" is given to a single FontFeature.Parse call, and
                // the result is the only entry in this collection, which has capacity 1.
                var __ic_1 = new global::Avalonia.Media.FontFeatureCollection();
                (__ic_1 as global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.FontFeature>).Capacity = 1;
                (__ic_1 as global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.FontFeature>).Add(global::Avalonia.Media.FontFeature.Parse("+tnum +ss01"));
                __setter_9.Value = __ic_1;
                __tmp_23.Add(__setter_9);
                // As with the expression line, NoWrap keeps the result on one line however many
                // digits it has.
                __tmp_20.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.TextWrappingProperty,
                    Value = (global::Avalonia.Media.TextWrapping.NoWrap)
                });
                __c_.PopParent();
                __tmp_19.Add(__style_4);
            }
            ;
            var __parent_18 = it;
            var __tmp_26 = it;
            {
                var __style_5 = new global::Avalonia.Styling.Style();
                var __parent_19 = __style_5;
                __c_.PushParent(__parent_19);
                // Matches TextBlock elements with the "sub-row" class: 12.5-unit UI-font text in
                // the dim ink with tabular figures.
                __style_5.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.TextBlock)), "sub-row");
                var __tmp_27 = __style_5;
                var __tmp_28 = __style_5;
                var __setter_10 = new global::Avalonia.Styling.Setter();
                var __parent_20 = __setter_10;
                __c_.PushParent(__parent_20);
                __setter_10.Property = Avalonia.Controls.TextBlock.FontFamilyProperty;
                var __tmp_29 = __setter_10;
                var __binding_28 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"font.ui");
                var __resolver_31 = __c_;
                __c_.ProvideTargetProperty = XamlIlHelpers.SetterValueInfo();
                var __value_23 = __binding_28.ProvideValue((global::System.IServiceProvider)__resolver_31);
                __c_.ProvideTargetProperty = null;
                __tmp_29.Value = __value_23;
                __c_.PopParent();
                __tmp_28.Add(__setter_10);
                __tmp_27.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.FontSizeProperty,
                    Value = 12.5
                });
                // The alias is the same Style object, so the font-features setter added through it
                // lands in this style after the foreground setter.
                var __tmp_30 = __tmp_27;
                var __setter_11 = new global::Avalonia.Styling.Setter();
                var __parent_21 = __setter_11;
                __c_.PushParent(__parent_21);
                __setter_11.Property = Avalonia.Controls.TextBlock.ForegroundProperty;
                var __tmp_31 = __setter_11;
                var __binding_31 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.ink.dim");
                var __resolver_34 = __c_;
                __c_.ProvideTargetProperty = XamlIlHelpers.SetterValueInfo();
                var __value_24 = __binding_31.ProvideValue((global::System.IServiceProvider)__resolver_34);
                __c_.ProvideTargetProperty = null;
                __tmp_31.Value = __value_24;
                __c_.PopParent();
                __tmp_28.Add(__setter_11);
                var __setter_12 = new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.FontFeaturesProperty
                };
                // Tabular figures keep digits in secondary rows the same width, matching the
                // expression line.
                var __ic_2 = new global::Avalonia.Media.FontFeatureCollection();
                (__ic_2 as global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.FontFeature>).Capacity = 1;
                (__ic_2 as global::Avalonia.Collections.AvaloniaList<global::Avalonia.Media.FontFeature>).Add(global::Avalonia.Media.FontFeature.Parse("+tnum"));
                __setter_12.Value = __ic_2;
                __tmp_30.Add(__setter_12);
                __c_.PopParent();
                __tmp_26.Add(__style_5);
            }
            ;
            var __parent_22 = it;
            var __tmp_32 = it;
            {
                var __style_6 = new global::Avalonia.Styling.Style();
                var __parent_23 = __style_6;
                __c_.PushParent(__parent_23);
                // Requires both "sub-row" and "strong". Because it comes after the base sub-row
                // style, its full-ink Foreground and Bold weight override the dim colour and
                // default weight.
                __style_6.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.TextBlock)), "sub-row"), "strong");
                var __tmp_33 = __style_6;
                var __tmp_34 = __style_6;
                var __setter_13 = new global::Avalonia.Styling.Setter();
                var __parent_24 = __setter_13;
                __c_.PushParent(__parent_24);
                __setter_13.Property = Avalonia.Controls.TextBlock.ForegroundProperty;
                var __tmp_35 = __setter_13;
                var __binding_34 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.ink");
                var __resolver_37 = __c_;
                __c_.ProvideTargetProperty = XamlIlHelpers.SetterValueInfo();
                var __value_25 = __binding_34.ProvideValue((global::System.IServiceProvider)__resolver_37);
                __c_.ProvideTargetProperty = null;
                __tmp_35.Value = __value_25;
                __c_.PopParent();
                __tmp_34.Add(__setter_13);
                __tmp_33.Add(new global::Avalonia.Styling.Setter() {
                    Property = Avalonia.Controls.TextBlock.FontWeightProperty,
                    Value = (global::Avalonia.Media.FontWeight.Bold)
                });
                // This pop removes the last style from the stack, so only the root remains for the
                // final pop below.
                __c_.PopParent();
                __tmp_32.Add(__style_6);
            }
            ;
            // This pop removes the root pushed at the start. Since every push above was matched,
            // the stack ends empty.
            __c_.PopParent();
            // A name scope is attached only when the root is a StyledElement. Otherwise the scope
            // is kept only in the context.
            if ((object)it is global::Avalonia.StyledElement __elem_31) {
                global::Avalonia.Controls.NameScope.SetNameScope(__elem_31, __c_.AvaloniaNameScope);
            }
            // Completing the name scope marks registration as finished, so lookups against it see
            // a settled set of names.
            __c_.AvaloniaNameScope.Complete();
        }
        /// <summary>
        /// Like CreateKeycapStyles, this returns a freshly filled collection on every call, so two
        /// callers never share Style or setter objects.
        /// </summary>
        public static global::Avalonia.Styling.Styles CreateDisplayStyles (global::System.IServiceProvider sp)
        {
            var resolver = sp;
            var rv = new global::Avalonia.Styling.Styles();
            // The provider is passed through, so the populate step's resource lookups run against
            // the caller's services.
            PopulateDisplayStyles(resolver, rv);
            return rv;
        }
    }
}
