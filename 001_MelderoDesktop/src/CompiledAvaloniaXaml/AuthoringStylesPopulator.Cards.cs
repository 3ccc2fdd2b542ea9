/*
 * Builds a set of component styles (cards, settings rows, navigation buttons, rail tiles, variable
 * rows, app tiles, icon badges and a toast) into the Styles collection passed in. Each style gets
 * a selector, is filled with Setters, and is then appended to that collection in source order. A
 * shared XamlIlContext keeps a stack of parents: the root collection, then the current Style, then
 * the current Setter. Each DynamicResourceExtension is resolved while that stack and the target
 * property are in place. Literal values are boxed directly. Avalonia lets a later matching style
 * override an earlier one, so the append order decides conflicts such as a tile that is both
 * hovered and marked on.
 */
#pragma warning disable 1591, CS0105, CS0108, CS0114, CS0169, CS0219, CS0414, CS0649, CS1720, CS1734, 0219

namespace CompiledAvaloniaXaml {
    using System;
    using Avalonia.Media;
    using Avalonia.Styling;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media.Imaging;
    using Avalonia.Media.Transformation;
    using Avalonia.Animation;
    using Avalonia.Animation.Easings;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    
    public partial class AuthoringStylesPopulator {
        
        /// <summary>
        /// Fills the given collection in place and returns nothing. The serviceProvider becomes the
        /// outer provider of the context, so services the context does not supply itself are looked
        /// up there. Calling this twice on the same collection appends a second copy of every style
        /// rather than replacing the first.
        /// </summary>
        public static void PopulateCardStyles(global::System.IServiceProvider serviceProvider,
        global::Avalonia.Styling.Styles styles) {
            // The context carries the service provider, a namespace info provider as an extra
            // parent service, and the resource URI string that acts as the base location for this
            // markup. Every PushParent, PopParent and ProvideValue call below goes through this
            // single instance.
            XamlIlContext.Context<global::Avalonia.Styling.Styles> context = new XamlIlContext.Context<global::Avalonia.Styling.Styles>(serviceProvider, new object[] { NamespaceInfoProvider.Singleton }, "avares://Meldero.Desktop/Resources/Components/Cards.axaml");
            // RootObject and IntermediateRoot both point at the caller's collection, so an
            // extension that asks the context for the root object sees the Styles being filled and
            // no separate wrapper.
            context.RootObject = styles;
            context.IntermediateRoot = styles;
            global::Avalonia.Styling.Styles root = styles;
            // The parent is only an alias of root. Every style below is appended through it, and
            // appending in this order is what gives later styles precedence.
            global::Avalonia.Styling.Styles parent = root;
            // The root is pushed first and popped once at the very end. Each push below is matched
            // by a pop before the next sibling starts, so the stack depth returns to one after
            // each style.
            context.PushParent(parent);

            // /Resources/Components/Cards.axaml: <Style Selector="Border.card">
            global::Avalonia.Styling.Style cardStyle = new global::Avalonia.Styling.Style();
            // The style is pushed before its setters are built, so a resource extension resolved
            // inside a setter finds this Style directly above the Setter on the parent stack.
            context.PushParent(cardStyle);
            // Selectors are built inside out: OfType with a null previous selector matches any
            // Border, then Class narrows it to Borders that carry the card class. Plain Borders
            // without the class are left alone.
            cardStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "card");
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="{DynamicResource brush.screen}" />
            global::Avalonia.Styling.Setter cardBackground = new global::Avalonia.Styling.Setter();
            // The setter is pushed while its value is resolved and popped right after, so the
            // extension sees the Setter as its immediate parent.
            context.PushParent(cardBackground);
            cardBackground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BackgroundProperty;
            // The extension holds only the resource key. It does not look the key up at this
            // point, so a theme that defines the key later or replaces it still feeds the card's
            // background.
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension cardBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.screen");
            // The target property is set just before ProvideValue, so the extension knows it is
            // producing a value for Border.Background and what type that value must have.
            context.ProvideTargetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
            // The result stored in Value is the deferred lookup that ProvideValue returns, not a
            // brush. The key is resolved against the control's resources when the style applies to
            // a matching Border.
            cardBackground.Value = (object)cardBackgroundResource.ProvideValue(context)!;
            // The target property is cleared right away, so a later setter built from a literal
            // value, or one resolved under a different property, never sees Border.Background left
            // over from this step.
            context.ProvideTargetProperty = null;
            // Popping the Setter here restores the Style as the top of the stack before the next
            // setter is pushed. Skipping it would leave each later setter nested one level deeper.
            context.PopParent();
            // A setter is added only after its value is fully resolved, so the Style never holds a
            // half-built setter.
            cardStyle.Add((global::Avalonia.Styling.SetterBase)cardBackground);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderBrush" Value="{DynamicResource brush.line}" />
            global::Avalonia.Styling.Setter cardBorderBrush = new global::Avalonia.Styling.Setter();
            context.PushParent(cardBorderBrush);
            cardBorderBrush.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderBrushProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension cardBorderBrushResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.line");
            context.ProvideTargetProperty = global::Avalonia.Controls.Border.BorderBrushProperty;
            cardBorderBrush.Value = (object)cardBorderBrushResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            cardStyle.Add((global::Avalonia.Styling.SetterBase)cardBorderBrush);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderThickness" Value="1" />
            cardStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // A uniform Thickness of 1 gives a one-unit line on all four sides, drawn with the
                // brush.line lookup set just above.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderThicknessProperty, Value = (object)new global::Avalonia.Thickness(1, 1, 1, 1)});
            // /Resources/Components/Cards.axaml: <Setter Property="CornerRadius" Value="16" />
            cardStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // CornerRadius with four equal values rounds every corner by 16, which is used for
                // both the background and the border outline.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.CornerRadiusProperty, Value = (object)new global::Avalonia.CornerRadius(16, 16, 16, 16)});
            // /Resources/Components/Cards.axaml: <Setter Property="Padding" Value="18" />
            cardStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // Padding is declared on Decorator, which Border derives from, so the setter uses
                // Decorator.PaddingProperty. The result is 18 units between the border and its
                // child on each side.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Decorator.PaddingProperty, Value = (object)new global::Avalonia.Thickness(18, 18, 18, 18)});
            // This pop removes the card Style, leaving only the root collection on the stack
            // again.
            context.PopParent();
            // The base card style is appended before its hover variant, so the hover style can
            // override BorderBrush while the pointer is over the card.
            parent.Add((global::Avalonia.Styling.IStyle)cardStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Border.card:pointerover">
            global::Avalonia.Styling.Style cardHoverStyle = new global::Avalonia.Styling.Style();
            context.PushParent(cardHoverStyle);
            // Class is applied a second time with a name starting with a colon, which makes it a
            // pseudo-class match. The style applies only while a Border.card has the pointerover
            // pseudo-class set by input handling, and stops applying when the pointer leaves.
            cardHoverStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "card"), ":pointerover");
            // /Resources/Components/Cards.axaml: <Setter Property="BorderBrush" Value="{DynamicResource brush.op.border}" />
            global::Avalonia.Styling.Setter cardHoverBorderBrush = new global::Avalonia.Styling.Setter();
            context.PushParent(cardHoverBorderBrush);
            cardHoverBorderBrush.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderBrushProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension cardHoverBorderBrushResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.op.border");
            context.ProvideTargetProperty = global::Avalonia.Controls.Border.BorderBrushProperty;
            // Only BorderBrush changes on hover. Background, thickness, radius and padding keep
            // their base values, so the card's size and layout stay the same while the outline
            // brush switches from brush.line to brush.op.border.
            cardHoverBorderBrush.Value = (object)cardHoverBorderBrushResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            cardHoverStyle.Add((global::Avalonia.Styling.SetterBase)cardHoverBorderBrush);
            context.PopParent();
            // Both card styles set BorderBrush. The hover style is appended later, so it wins over
            // the base brush.line value whenever both match.
            parent.Add((global::Avalonia.Styling.IStyle)cardHoverStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Border.set-row">
            global::Avalonia.Styling.Style setRowStyle = new global::Avalonia.Styling.Style();
            context.PushParent(setRowStyle);
            // The set-row style targets Borders with the set-row class only. It is independent of
            // the card styles, so a Border carrying both classes gets setters from both, and
            // set-row, appended later, wins any property the two share.
            setRowStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "set-row");
            // /Resources/Components/Cards.axaml: <Setter Property="BorderBrush" Value="{DynamicResource brush.line}" />
            global::Avalonia.Styling.Setter setRowBorderBrush = new global::Avalonia.Styling.Setter();
            context.PushParent(setRowBorderBrush);
            setRowBorderBrush.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderBrushProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension setRowBorderBrushResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.line");
            context.ProvideTargetProperty = global::Avalonia.Controls.Border.BorderBrushProperty;
            setRowBorderBrush.Value = (object)setRowBorderBrushResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            setRowStyle.Add((global::Avalonia.Styling.SetterBase)setRowBorderBrush);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderThickness" Value="0 0 0 1" />
            setRowStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The four-value Thickness is left, top, right, bottom, so only the bottom edge is
                // 1 thick. Each row draws a single line below itself in brush.line, and stacked
                // rows read as separated by dividers.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderThicknessProperty, Value = (object)new global::Avalonia.Thickness(0, 0, 0, 1)});
            // /Resources/Components/Cards.axaml: <Setter Property="Padding" Value="0 14" />
            setRowStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The two-value source form "0 14" expands to Thickness(0, 14, 0, 14): no
                // horizontal inset and 14 above and below the content. The row's content therefore
                // lines up with the edges of its container.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Decorator.PaddingProperty, Value = (object)new global::Avalonia.Thickness(0, 14, 0, 14)});
            context.PopParent();
            parent.Add((global::Avalonia.Styling.IStyle)setRowStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="TextBlock.set-row-label">
            global::Avalonia.Styling.Style setRowLabelStyle = new global::Avalonia.Styling.Style();
            context.PushParent(setRowLabelStyle);
            // Selector for TextBlocks with the set-row-label class. FontFamily, FontSize,
            // FontWeight and Foreground are set here as ordinary TextBlock properties, so they
            // apply to that TextBlock and to inline text inside it.
            setRowLabelStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.TextBlock)), "set-row-label");
            // /Resources/Components/Cards.axaml: <Setter Property="FontFamily" Value="{DynamicResource font.ui}" />
            global::Avalonia.Styling.Setter setRowLabelFontFamily = new global::Avalonia.Styling.Setter();
            context.PushParent(setRowLabelFontFamily);
            setRowLabelFontFamily.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.FontFamilyProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension setRowLabelFontFamilyResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"font.ui");
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.FontFamilyProperty;
            // The font family comes from the font.ui resource rather than a fixed name, so the
            // same key drives labels, subtitles, navigation items and tiles below.
            setRowLabelFontFamily.Value = (object)setRowLabelFontFamilyResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            setRowLabelStyle.Add((global::Avalonia.Styling.SetterBase)setRowLabelFontFamily);
            // /Resources/Components/Cards.axaml: <Setter Property="FontSize" Value="14" />
            setRowLabelStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The literal is written with a d suffix so it is boxed as a double, which is the
                // type of FontSize. An int boxed here would not match the property's value type.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.FontSizeProperty, Value = (object)14d});
            // /Resources/Components/Cards.axaml: <Setter Property="FontWeight" Value="SemiBold" />
            setRowLabelStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // FontWeight.SemiBold is used as a ready-made struct value. The label is weighted
                // above the set-row-sub text, which sets no weight and keeps the TextBlock
                // default.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.FontWeightProperty, Value = (object)global::Avalonia.Media.FontWeight.SemiBold});
            // /Resources/Components/Cards.axaml: <Setter Property="Foreground" Value="{DynamicResource brush.ink}" />
            global::Avalonia.Styling.Setter setRowLabelForeground = new global::Avalonia.Styling.Setter();
            context.PushParent(setRowLabelForeground);
            setRowLabelForeground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension setRowLabelForegroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.ink");
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            setRowLabelForeground.Value = (object)setRowLabelForegroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            setRowLabelStyle.Add((global::Avalonia.Styling.SetterBase)setRowLabelForeground);
            context.PopParent();
            parent.Add((global::Avalonia.Styling.IStyle)setRowLabelStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="TextBlock.set-row-sub">
            global::Avalonia.Styling.Style setRowSubStyle = new global::Avalonia.Styling.Style();
            context.PushParent(setRowSubStyle);
            setRowSubStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.TextBlock)), "set-row-sub");
            // /Resources/Components/Cards.axaml: <Setter Property="FontFamily" Value="{DynamicResource font.ui}" />
            global::Avalonia.Styling.Setter setRowSubFontFamily = new global::Avalonia.Styling.Setter();
            context.PushParent(setRowSubFontFamily);
            setRowSubFontFamily.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.FontFamilyProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension setRowSubFontFamilyResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"font.ui");
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.FontFamilyProperty;
            setRowSubFontFamily.Value = (object)setRowSubFontFamilyResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            setRowSubStyle.Add((global::Avalonia.Styling.SetterBase)setRowSubFontFamily);
            // /Resources/Components/Cards.axaml: <Setter Property="FontSize" Value="12.5" />
            setRowSubStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // A size of 12.5 has a fractional part, so it is already a double literal and
                // needs no suffix. The subtitle is 1.5 smaller than the 14 used for the row label.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.FontSizeProperty, Value = (object)12.5});
            // /Resources/Components/Cards.axaml: <Setter Property="Foreground" Value="{DynamicResource brush.ink.dim}" />
            global::Avalonia.Styling.Setter setRowSubForeground = new global::Avalonia.Styling.Setter();
            context.PushParent(setRowSubForeground);
            setRowSubForeground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension setRowSubForegroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.ink.dim");
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            // The subtitle uses brush.ink.dim while the label uses brush.ink. Both are dynamic, so
            // a theme change recolours both without rebuilding the styles.
            setRowSubForeground.Value = (object)setRowSubForegroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            setRowSubStyle.Add((global::Avalonia.Styling.SetterBase)setRowSubForeground);
            // /Resources/Components/Cards.axaml: <Setter Property="TextWrapping" Value="Wrap" />
            setRowSubStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // Wrap lets long subtitle text break onto more lines instead of being clipped or
                // widening the row. It only has an effect when the TextBlock's available width is
                // constrained.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.TextWrappingProperty, Value = (object)global::Avalonia.Media.TextWrapping.Wrap});
            context.PopParent();
            parent.Add((global::Avalonia.Styling.IStyle)setRowSubStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.nav-item">
            global::Avalonia.Styling.Style navItemStyle = new global::Avalonia.Styling.Style();
            context.PushParent(navItemStyle);
            // Selector for Buttons with the nav-item class. This plain style, its pointerover
            // variant and its .on variant are appended in that order, and that order settles which
            // background wins when more than one matches.
            navItemStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "nav-item");
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="#00FFFFFF" />
            navItemStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The comment above gives this as #00FFFFFF, whose leading alpha byte is zero in
                // Avalonia's #AARRGGBB form, so the brush is fully transparent. The button shows
                // no fill until the hover or .on style replaces Background.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, Value = (object)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)});
            // /Resources/Components/Cards.axaml: <Setter Property="Foreground" Value="{DynamicResource brush.ink}" />
            global::Avalonia.Styling.Setter navItemForeground = new global::Avalonia.Styling.Setter();
            context.PushParent(navItemForeground);
            // Button properties are set through TemplatedControl's declarations (Foreground,
            // Background, BorderBrush and the rest), because Button inherits them from there. How
            // the template uses them depends on the Button template in effect.
            navItemForeground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension navItemForegroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.ink");
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
            navItemForeground.Value = (object)navItemForegroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            navItemStyle.Add((global::Avalonia.Styling.SetterBase)navItemForeground);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderThickness" Value="1" />
            navItemStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The border is 1 thick even though its brush is transparent here. The .on style
                // changes only BorderBrush, so switching an item on does not change its size or
                // shift its content.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty, Value = (object)new global::Avalonia.Thickness(1, 1, 1, 1)});
            // /Resources/Components/Cards.axaml: <Setter Property="BorderBrush" Value="#00FFFFFF" />
            navItemStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The transparent border brush keeps the 1-unit border invisible in the plain
                // state. It is the same alpha-zero value as the background.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, Value = (object)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)});
            // /Resources/Components/Cards.axaml: <Setter Property="CornerRadius" Value="10" />
            navItemStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // A CornerRadius of 10 on all corners is smaller than the card's 16, and it is the
                // radius exposed to the button template.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty, Value = (object)new global::Avalonia.CornerRadius(10, 10, 10, 10)});
            // /Resources/Components/Cards.axaml: <Setter Property="Padding" Value="12 9" />
            navItemStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The source form "12 9" expands to Thickness(12, 9, 12, 9): 12 left and right, 9
                // above and below the label.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, Value = (object)new global::Avalonia.Thickness(12, 9, 12, 9)});
            // /Resources/Components/Cards.axaml: <Setter Property="HorizontalContentAlignment" Value="Left" />
            navItemStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The content is aligned Left, so an item's label starts at the left padding
                // instead of being centred inside a wide navigation button.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty, Value = (object)global::Avalonia.Layout.HorizontalAlignment.Left});
            // /Resources/Components/Cards.axaml: <Setter Property="FontFamily" Value="{DynamicResource font.ui}" />
            global::Avalonia.Styling.Setter navItemFontFamily = new global::Avalonia.Styling.Setter();
            context.PushParent(navItemFontFamily);
            navItemFontFamily.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension navItemFontFamilyResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"font.ui");
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty;
            navItemFontFamily.Value = (object)navItemFontFamilyResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            navItemStyle.Add((global::Avalonia.Styling.SetterBase)navItemFontFamily);
            // /Resources/Components/Cards.axaml: <Setter Property="FontSize" Value="13.5" />
            navItemStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // FontSize 13.5 is already a double literal. The .on style keeps this size and
                // changes only the weight.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, Value = (object)13.5});
            // /Resources/Components/Cards.axaml: <Setter Property="FontWeight" Value="Medium" />
            navItemStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // Medium is the resting weight. The .on style raises it to SemiBold, so the active
                // item looks heavier without changing size.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.FontWeightProperty, Value = (object)global::Avalonia.Media.FontWeight.Medium});
            context.PopParent();
            parent.Add((global::Avalonia.Styling.IStyle)navItemStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.nav-item:pointerover">
            global::Avalonia.Styling.Style navItemHoverStyle = new global::Avalonia.Styling.Style();
            context.PushParent(navItemHoverStyle);
            // Matches a nav-item Button only while the pointerover pseudo-class is set. Its single
            // setter swaps the transparent background for the brush.key.press resource.
            navItemHoverStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "nav-item"), ":pointerover");
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="{DynamicResource brush.key.press}" />
            global::Avalonia.Styling.Setter navItemHoverBackground = new global::Avalonia.Styling.Setter();
            context.PushParent(navItemHoverBackground);
            navItemHoverBackground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension navItemHoverBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.key.press");
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
            navItemHoverBackground.Value = (object)navItemHoverBackgroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            navItemHoverStyle.Add((global::Avalonia.Styling.SetterBase)navItemHoverBackground);
            context.PopParent();
            // The hover style is appended before the .on style. For an item that is both on and
            // hovered, both set Background, and the later .on style's brush.accent.soft wins, so
            // hovering the active item does not change its fill.
            parent.Add((global::Avalonia.Styling.IStyle)navItemHoverStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.nav-item.on">
            global::Avalonia.Styling.Style navItemOnStyle = new global::Avalonia.Styling.Style();
            context.PushParent(navItemOnStyle);
            // Two Class calls in a row require both classes, nav-item and on, on the same Button.
            // Adding or removing the on class at runtime switches this style on or off for that
            // item.
            navItemOnStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "nav-item"), "on");
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="{DynamicResource brush.accent.soft}" />
            global::Avalonia.Styling.Setter navItemOnBackground = new global::Avalonia.Styling.Setter();
            context.PushParent(navItemOnBackground);
            navItemOnBackground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension navItemOnBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.accent.soft");
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
            // The background resolves from brush.accent.soft. It replaces both the transparent
            // resting fill and, because it comes later, the hover fill.
            navItemOnBackground.Value = (object)navItemOnBackgroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            navItemOnStyle.Add((global::Avalonia.Styling.SetterBase)navItemOnBackground);
            // /Resources/Components/Cards.axaml: <Setter Property="Foreground" Value="{DynamicResource brush.accent}" />
            global::Avalonia.Styling.Setter navItemOnForeground = new global::Avalonia.Styling.Setter();
            context.PushParent(navItemOnForeground);
            navItemOnForeground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension navItemOnForegroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.accent");
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
            // Foreground moves from brush.ink to brush.accent while the item is on, so the label
            // text takes the accent colour.
            navItemOnForeground.Value = (object)navItemOnForegroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            navItemOnStyle.Add((global::Avalonia.Styling.SetterBase)navItemOnForeground);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderBrush" Value="{DynamicResource brush.op.border}" />
            global::Avalonia.Styling.Setter navItemOnBorderBrush = new global::Avalonia.Styling.Setter();
            context.PushParent(navItemOnBorderBrush);
            navItemOnBorderBrush.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension navItemOnBorderBrushResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.op.border");
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty;
            // The border that was already 1 thick but transparent now gets the brush.op.border
            // brush, so it appears without any layout change.
            navItemOnBorderBrush.Value = (object)navItemOnBorderBrushResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            navItemOnStyle.Add((global::Avalonia.Styling.SetterBase)navItemOnBorderBrush);
            // /Resources/Components/Cards.axaml: <Setter Property="FontWeight" Value="SemiBold" />
            navItemOnStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // SemiBold overrides the Medium set by the plain nav-item style for as long as the
                // on class is present.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.FontWeightProperty, Value = (object)global::Avalonia.Media.FontWeight.SemiBold});
            context.PopParent();
            parent.Add((global::Avalonia.Styling.IStyle)navItemOnStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.rail-tile">
            global::Avalonia.Styling.Style railTileStyle = new global::Avalonia.Styling.Style();
            context.PushParent(railTileStyle);
            // Selector for Buttons with the rail-tile class. The styles that follow cover plain,
            // hover, on, disabled and the disabled template presenter, appended in that order.
            railTileStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "rail-tile");
            // /Resources/Components/Cards.axaml: <Setter Property="Width" Value="60" />
            railTileStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // Width is a fixed 60 from Layoutable, boxed as a double, so every rail tile has
                // the same width whatever its content. Height is not set and follows the content.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.WidthProperty, Value = (object)60d});
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="#00FFFFFF" />
            railTileStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The resting background is the same alpha-zero brush used for navigation items,
                // so the tile shows no fill until hovered or marked on.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, Value = (object)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)});
            // /Resources/Components/Cards.axaml: <Setter Property="Foreground" Value="{DynamicResource brush.ink.dim}" />
            global::Avalonia.Styling.Setter railTileForeground = new global::Avalonia.Styling.Setter();
            context.PushParent(railTileForeground);
            railTileForeground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension railTileForegroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.ink.dim");
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
            // The resting foreground is brush.ink.dim. The .on style later raises it to
            // brush.accent.
            railTileForeground.Value = (object)railTileForegroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            railTileStyle.Add((global::Avalonia.Styling.SetterBase)railTileForeground);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderThickness" Value="0" />
            railTileStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The border thickness is zero, so the tile has no outline in any state. None of
                // the later rail-tile styles set a border brush or thickness.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty, Value = (object)new global::Avalonia.Thickness(0, 0, 0, 0)});
            // /Resources/Components/Cards.axaml: <Setter Property="CornerRadius" Value="12" />
            railTileStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // A CornerRadius of 12 on all corners; it shapes the hover and on fills if the
                // template draws the background with it.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty, Value = (object)new global::Avalonia.CornerRadius(12, 12, 12, 12)});
            // /Resources/Components/Cards.axaml: <Setter Property="Padding" Value="6 10" />
            railTileStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // "6 10" expands to Thickness(6, 10, 6, 10). With the fixed width of 60, this
                // leaves 60 - 6 - 6 = 48 units of width for the content.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, Value = (object)new global::Avalonia.Thickness(6, 10, 6, 10)});
            // /Resources/Components/Cards.axaml: <Setter Property="FontFamily" Value="{DynamicResource font.ui}" />
            global::Avalonia.Styling.Setter railTileFontFamily = new global::Avalonia.Styling.Setter();
            context.PushParent(railTileFontFamily);
            railTileFontFamily.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension railTileFontFamilyResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"font.ui");
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty;
            railTileFontFamily.Value = (object)railTileFontFamilyResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            railTileStyle.Add((global::Avalonia.Styling.SetterBase)railTileFontFamily);
            // /Resources/Components/Cards.axaml: <Setter Property="FontSize" Value="11" />
            railTileStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // A small FontSize of 11, written with the d suffix so it boxes as a double and
                // matches the property type.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, Value = (object)11d});
            // /Resources/Components/Cards.axaml: <Setter Property="HorizontalContentAlignment" Value="Center" />
            railTileStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The content is centred horizontally within the 48 units left inside the padding.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty, Value = (object)global::Avalonia.Layout.HorizontalAlignment.Center});
            context.PopParent();
            parent.Add((global::Avalonia.Styling.IStyle)railTileStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.rail-tile:pointerover">
            global::Avalonia.Styling.Style railTileHoverStyle = new global::Avalonia.Styling.Style();
            context.PushParent(railTileHoverStyle);
            // Matches a rail-tile Button only while the pointerover pseudo-class is set. Its
            // background comes from brush.key.press, the same key used for navigation items.
            railTileHoverStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "rail-tile"), ":pointerover");
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="{DynamicResource brush.key.press}" />
            global::Avalonia.Styling.Setter railTileHoverBackground = new global::Avalonia.Styling.Setter();
            context.PushParent(railTileHoverBackground);
            railTileHoverBackground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension railTileHoverBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.key.press");
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
            railTileHoverBackground.Value = (object)railTileHoverBackgroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            railTileHoverStyle.Add((global::Avalonia.Styling.SetterBase)railTileHoverBackground);
            context.PopParent();
            parent.Add((global::Avalonia.Styling.IStyle)railTileHoverStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.rail-tile.on">
            global::Avalonia.Styling.Style railTileOnStyle = new global::Avalonia.Styling.Style();
            context.PushParent(railTileOnStyle);
            // Requires both the rail-tile and on classes. Appended after the hover style, so its
            // background wins when an active tile is hovered.
            railTileOnStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "rail-tile"), "on");
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="{DynamicResource brush.accent.soft}" />
            global::Avalonia.Styling.Setter railTileOnBackground = new global::Avalonia.Styling.Setter();
            context.PushParent(railTileOnBackground);
            railTileOnBackground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension railTileOnBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.accent.soft");
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
            // The on background is brush.accent.soft, the same key as an active navigation item,
            // so both active states share one fill.
            railTileOnBackground.Value = (object)railTileOnBackgroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            railTileOnStyle.Add((global::Avalonia.Styling.SetterBase)railTileOnBackground);
            // /Resources/Components/Cards.axaml: <Setter Property="Foreground" Value="{DynamicResource brush.accent}" />
            global::Avalonia.Styling.Setter railTileOnForeground = new global::Avalonia.Styling.Setter();
            context.PushParent(railTileOnForeground);
            railTileOnForeground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension railTileOnForegroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.accent");
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
            railTileOnForeground.Value = (object)railTileOnForegroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            railTileOnStyle.Add((global::Avalonia.Styling.SetterBase)railTileOnForeground);
            context.PopParent();
            // Order so far: plain, hover, on. The disabled styles that follow are appended later
            // still, so they override all three for any property they also set.
            parent.Add((global::Avalonia.Styling.IStyle)railTileOnStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.rail-tile:disabled">
            global::Avalonia.Styling.Style railTileDisabledStyle = new global::Avalonia.Styling.Style { Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "rail-tile"), ":disabled") };
            // /Resources/Components/Cards.axaml: <Setter Property="Opacity" Value="0.4" />
            railTileDisabledStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // Opacity 0.4 is applied through Visual.OpacityProperty and scales the rendering
                // of the whole tile, content included. Disabled tiles are drawn at 40% of their
                // normal opacity.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Visual.OpacityProperty, Value = (object)0.4});
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="#00FFFFFF" />
            railTileDisabledStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // Because this disabled style comes after the on style, a tile that is both
                // disabled and on gets this transparent background instead of brush.accent.soft.
                // Only the dim opacity remains.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, Value = (object)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)});
            // This style has no setter that needs a resource lookup, so it is built without
            // pushing it onto the context stack, and it is appended directly.
            parent.Add((global::Avalonia.Styling.IStyle)railTileDisabledStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.rail-tile:disabled /template/ ContentPresenter#PART_ContentPresenter">
            global::Avalonia.Styling.Style railTileDisabledPresenterStyle = new global::Avalonia.Styling.Style { Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "rail-tile"), ":disabled")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter") };
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="#00FFFFFF" />
            railTileDisabledPresenterStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The selector goes through /template/ to the ContentPresenter named
                // PART_ContentPresenter inside a disabled rail tile's template. It sets that
                // presenter's own Background to transparent, which matches only if the template
                // contains a presenter with that name.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, Value = (object)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)});
            // This style is added last among the rail-tile styles, so it overrides any earlier
            // style that set the presenter's Background for the same tile.
            parent.Add((global::Avalonia.Styling.IStyle)railTileDisabledPresenterStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.var-row">
            global::Avalonia.Styling.Style varRowStyle = new global::Avalonia.Styling.Style { Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "var-row") };
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="#00FFFFFF" />
            varRowStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // A var-row Button starts with the alpha-zero background. Its hover feedback is
                // applied to the template presenter rather than to this Button property.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, Value = (object)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)});
            // /Resources/Components/Cards.axaml: <Setter Property="BorderThickness" Value="0" />
            varRowStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // No border on variable rows in any state, so their height comes only from padding
                // and content.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty, Value = (object)new global::Avalonia.Thickness(0, 0, 0, 0)});
            // /Resources/Components/Cards.axaml: <Setter Property="CornerRadius" Value="8" />
            varRowStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // A CornerRadius of 8, the smallest among the button styles here, for the compact
                // row.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty, Value = (object)new global::Avalonia.CornerRadius(8, 8, 8, 8)});
            // /Resources/Components/Cards.axaml: <Setter Property="Padding" Value="6 7" />
            varRowStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // "6 7" expands to Thickness(6, 7, 6, 7): 6 at the sides, 7 above and below.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, Value = (object)new global::Avalonia.Thickness(6, 7, 6, 7)});
            // /Resources/Components/Cards.axaml: <Setter Property="Margin" Value="0 1" />
            varRowStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The margin "0 1" expands to Thickness(0, 1, 0, 1). Two stacked rows are
                // separated by 1 + 1 = 2 units, because margins are added rather than merged.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.MarginProperty, Value = (object)new global::Avalonia.Thickness(0, 1, 0, 1)});
            // /Resources/Components/Cards.axaml: <Setter Property="HorizontalAlignment" Value="Stretch" />
            varRowStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // Stretch makes the Button fill the width its parent offers, so every row in a
                // list is as wide as the list.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, Value = (object)global::Avalonia.Layout.HorizontalAlignment.Stretch});
            // /Resources/Components/Cards.axaml: <Setter Property="HorizontalContentAlignment" Value="Stretch" />
            varRowStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The content also stretches across the Button, which lets a layout inside the
                // row, for example a name on one side and a value on the other, use the full row
                // width.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty, Value = (object)global::Avalonia.Layout.HorizontalAlignment.Stretch});
            // Appended without a context push, because every value in this style is a literal.
            parent.Add((global::Avalonia.Styling.IStyle)varRowStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.var-row:pointerover /template/ ContentPresenter#PART_ContentPresenter">
            global::Avalonia.Styling.Style varRowHoverPresenterStyle = new global::Avalonia.Styling.Style();
            // The presenter hover style needs a dynamic resource, so unlike the plain var-row
            // style it is pushed as a parent while its setter resolves.
            context.PushParent(varRowHoverPresenterStyle);
            // Chain: Button, then class var-row, then pseudo-class pointerover, then Template to
            // cross into the template, then OfType ContentPresenter, then Name
            // PART_ContentPresenter. The setter therefore targets the presenter inside a hovered
            // row, not the row Button.
            varRowHoverPresenterStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "var-row"), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="{DynamicResource brush.key.press}" />
            global::Avalonia.Styling.Setter varRowHoverBackground = new global::Avalonia.Styling.Setter();
            context.PushParent(varRowHoverBackground);
            // The property is ContentPresenter.BackgroundProperty, because the setter's target is
            // the presenter. A Button property here would not match the element this selector
            // selects.
            varRowHoverBackground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension varRowHoverBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.key.press");
            context.ProvideTargetProperty = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty;
            // Resolving brush.key.press through the context while this setter is on the stack
            // gives a deferred lookup that is bound to the presenter's Background when the style
            // applies.
            varRowHoverBackground.Value = (object)varRowHoverBackgroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            varRowHoverPresenterStyle.Add((global::Avalonia.Styling.SetterBase)varRowHoverBackground);
            context.PopParent();
            // There are no var-row :pressed or :disabled entries in this method, so only hover
            // changes a row's look here.
            parent.Add((global::Avalonia.Styling.IStyle)varRowHoverPresenterStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.sapp-tile">
            global::Avalonia.Styling.Style sappTileStyle = new global::Avalonia.Styling.Style();
            context.PushParent(sappTileStyle);
            // Selector for Buttons with the sapp-tile class. Unlike navigation and rail buttons,
            // the resting tile has a visible surface (brush.paper) and outline (brush.line).
            sappTileStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "sapp-tile");
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="{DynamicResource brush.paper}" />
            global::Avalonia.Styling.Setter sappTileBackground = new global::Avalonia.Styling.Setter();
            context.PushParent(sappTileBackground);
            sappTileBackground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension sappTileBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.paper");
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
            // brush.paper sets the Button's Background. The hover and disabled presenter styles
            // below reuse the same key at the presenter level.
            sappTileBackground.Value = (object)sappTileBackgroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            sappTileStyle.Add((global::Avalonia.Styling.SetterBase)sappTileBackground);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderBrush" Value="{DynamicResource brush.line}" />
            global::Avalonia.Styling.Setter sappTileBorderBrush = new global::Avalonia.Styling.Setter();
            context.PushParent(sappTileBorderBrush);
            sappTileBorderBrush.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension sappTileBorderBrushResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.line");
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty;
            sappTileBorderBrush.Value = (object)sappTileBorderBrushResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            sappTileStyle.Add((global::Avalonia.Styling.SetterBase)sappTileBorderBrush);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderThickness" Value="1" />
            sappTileStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // A uniform 1-unit border, drawn with brush.line in the resting state.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty, Value = (object)new global::Avalonia.Thickness(1, 1, 1, 1)});
            // /Resources/Components/Cards.axaml: <Setter Property="CornerRadius" Value="18" />
            sappTileStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // A CornerRadius of 18, the largest here, which rounds app tiles more than cards
                // (16).
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty, Value = (object)new global::Avalonia.CornerRadius(18, 18, 18, 18)});
            // /Resources/Components/Cards.axaml: <Setter Property="Padding" Value="18" />
            sappTileStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // 18 units of padding on every side, the same inset used by cards.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, Value = (object)new global::Avalonia.Thickness(18, 18, 18, 18)});
            // /Resources/Components/Cards.axaml: <Setter Property="HorizontalContentAlignment" Value="Stretch" />
            sappTileStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The content stretches across the inner width, so an icon badge aligned Left and
                // a wrapping label inside the tile use the full width.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty, Value = (object)global::Avalonia.Layout.HorizontalAlignment.Stretch});
            // /Resources/Components/Cards.axaml: <Setter Property="HorizontalAlignment" Value="Stretch" />
            sappTileStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The tile Button itself stretches to its container's width, so tiles in a grid
                // cell fill the cell.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, Value = (object)global::Avalonia.Layout.HorizontalAlignment.Stretch});
            context.PopParent();
            // Appended before the tile's hover and disabled styles, which target the presenter and
            // are added after it.
            parent.Add((global::Avalonia.Styling.IStyle)sappTileStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.sapp-tile:pointerover /template/ ContentPresenter#PART_ContentPresenter">
            global::Avalonia.Styling.Style sappTileHoverPresenterStyle = new global::Avalonia.Styling.Style();
            context.PushParent(sappTileHoverPresenterStyle);
            // Matches the PART_ContentPresenter inside a hovered sapp-tile through /template/.
            // Both setters go to the presenter, not the Button.
            sappTileHoverPresenterStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "sapp-tile"), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="{DynamicResource brush.paper}" />
            global::Avalonia.Styling.Setter sappTileHoverBackground = new global::Avalonia.Styling.Setter();
            context.PushParent(sappTileHoverBackground);
            sappTileHoverBackground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension sappTileHoverBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.paper");
            context.ProvideTargetProperty = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty;
            // The hover background on the presenter is brush.paper, the same key as the Button's
            // resting background. Hovering keeps the paper surface and changes only the border.
            sappTileHoverBackground.Value = (object)sappTileHoverBackgroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            sappTileHoverPresenterStyle.Add((global::Avalonia.Styling.SetterBase)sappTileHoverBackground);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderBrush" Value="{DynamicResource brush.op.border}" />
            global::Avalonia.Styling.Setter sappTileHoverBorderBrush = new global::Avalonia.Styling.Setter();
            context.PushParent(sappTileHoverBorderBrush);
            sappTileHoverBorderBrush.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension sappTileHoverBorderBrushResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.op.border");
            context.ProvideTargetProperty = global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty;
            // The presenter's BorderBrush becomes brush.op.border while hovered, the same hover
            // outline key used for cards and active navigation items.
            sappTileHoverBorderBrush.Value = (object)sappTileHoverBorderBrushResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            sappTileHoverPresenterStyle.Add((global::Avalonia.Styling.SetterBase)sappTileHoverBorderBrush);
            context.PopParent();
            // Appended before both disabled styles, so a tile that is disabled and hovered at once
            // ends with the disabled presenter's values.
            parent.Add((global::Avalonia.Styling.IStyle)sappTileHoverPresenterStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.sapp-tile:disabled">
            global::Avalonia.Styling.Style sappTileDisabledStyle = new global::Avalonia.Styling.Style { Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "sapp-tile"), ":disabled") };
            // /Resources/Components/Cards.axaml: <Setter Property="Opacity" Value="0.45" />
            sappTileDisabledStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // Opacity 0.45 for disabled app tiles, slightly more opaque than the 0.4 used for
                // rail tiles. It dims the whole tile, content included.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Visual.OpacityProperty, Value = (object)0.45});
            // All values here are literals, so the style is built in one expression and added
            // without touching the context stack.
            parent.Add((global::Avalonia.Styling.IStyle)sappTileDisabledStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Button.sapp-tile:disabled /template/ ContentPresenter#PART_ContentPresenter">
            global::Avalonia.Styling.Style sappTileDisabledPresenterStyle = new global::Avalonia.Styling.Style();
            context.PushParent(sappTileDisabledPresenterStyle);
            // Same template chain as the hover style but with the disabled pseudo-class. It
            // targets the presenter of a disabled sapp-tile.
            sappTileDisabledPresenterStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Button)), "sapp-tile"), ":disabled")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="{DynamicResource brush.paper}" />
            global::Avalonia.Styling.Setter sappTileDisabledBackground = new global::Avalonia.Styling.Setter();
            context.PushParent(sappTileDisabledBackground);
            sappTileDisabledBackground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension sappTileDisabledBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.paper");
            context.ProvideTargetProperty = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty;
            // The disabled presenter keeps brush.paper, so apart from the 0.45 opacity the surface
            // matches the resting tile.
            sappTileDisabledBackground.Value = (object)sappTileDisabledBackgroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            sappTileDisabledPresenterStyle.Add((global::Avalonia.Styling.SetterBase)sappTileDisabledBackground);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderBrush" Value="{DynamicResource brush.line}" />
            global::Avalonia.Styling.Setter sappTileDisabledBorderBrush = new global::Avalonia.Styling.Setter();
            context.PushParent(sappTileDisabledBorderBrush);
            sappTileDisabledBorderBrush.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension sappTileDisabledBorderBrushResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.line");
            context.ProvideTargetProperty = global::Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty;
            // The disabled presenter's border returns to brush.line. Because this style comes
            // after the hover presenter style, it wins over brush.op.border when both match.
            sappTileDisabledBorderBrush.Value = (object)sappTileDisabledBorderBrushResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            sappTileDisabledPresenterStyle.Add((global::Avalonia.Styling.SetterBase)sappTileDisabledBorderBrush);
            context.PopParent();
            // Last of the sapp-tile styles; the icon badge and label styles that follow target
            // other element types.
            parent.Add((global::Avalonia.Styling.IStyle)sappTileDisabledPresenterStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Border.sapp-ic">
            global::Avalonia.Styling.Style sappIconStyle = new global::Avalonia.Styling.Style();
            context.PushParent(sappIconStyle);
            // Selector for Borders with the sapp-ic class, a fixed square badge that the alt class
            // below restyles.
            sappIconStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "sapp-ic");
            // /Resources/Components/Cards.axaml: <Setter Property="Width" Value="44" />
            sappIconStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // Width and Height are both set to 44, boxed as doubles, so the badge is a 44 by
                // 44 square whatever its child's size.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.WidthProperty, Value = (object)44d});
            // /Resources/Components/Cards.axaml: <Setter Property="Height" Value="44" />
            sappIconStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HeightProperty, Value = (object)44d});
            // /Resources/Components/Cards.axaml: <Setter Property="CornerRadius" Value="12" />
            sappIconStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // A radius of 12 on a 44-unit square rounds the corners without turning the badge
                // into a circle, which would need 22.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.CornerRadiusProperty, Value = (object)new global::Avalonia.CornerRadius(12, 12, 12, 12)});
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="{DynamicResource brush.accent.soft}" />
            global::Avalonia.Styling.Setter sappIconBackground = new global::Avalonia.Styling.Setter();
            context.PushParent(sappIconBackground);
            sappIconBackground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BackgroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension sappIconBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.accent.soft");
            context.ProvideTargetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
            // The badge fill resolves from brush.accent.soft, the same key as active navigation
            // and rail items.
            sappIconBackground.Value = (object)sappIconBackgroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            sappIconStyle.Add((global::Avalonia.Styling.SetterBase)sappIconBackground);
            // /Resources/Components/Cards.axaml: <Setter Property="Foreground" Value="{DynamicResource brush.accent}" />
            global::Avalonia.Styling.Setter sappIconForeground = new global::Avalonia.Styling.Setter();
            context.PushParent(sappIconForeground);
            // Border has no Foreground of its own, so the attached TextElement.ForegroundProperty
            // is used. It is an inherited property, so text and icon glyphs inside the badge pick
            // up brush.accent unless they set their own foreground.
            sappIconForeground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Documents.TextElement.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension sappIconForegroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.accent");
            context.ProvideTargetProperty = global::Avalonia.Controls.Documents.TextElement.ForegroundProperty;
            sappIconForeground.Value = (object)sappIconForegroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            sappIconStyle.Add((global::Avalonia.Styling.SetterBase)sappIconForeground);
            // /Resources/Components/Cards.axaml: <Setter Property="HorizontalAlignment" Value="Left" />
            sappIconStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // Left alignment keeps the 44-unit badge at the start of a tile even though the
                // tile's content stretches horizontally.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, Value = (object)global::Avalonia.Layout.HorizontalAlignment.Left});
            context.PopParent();
            parent.Add((global::Avalonia.Styling.IStyle)sappIconStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Border.sapp-ic.alt">
            global::Avalonia.Styling.Style sappIconAltStyle = new global::Avalonia.Styling.Style();
            context.PushParent(sappIconAltStyle);
            // Requires both the sapp-ic and alt classes. It is appended after the plain badge
            // style, so its Background and Foreground override the accent values for alt badges.
            sappIconAltStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "sapp-ic"), "alt");
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="{DynamicResource brush.key}" />
            global::Avalonia.Styling.Setter sappIconAltBackground = new global::Avalonia.Styling.Setter();
            context.PushParent(sappIconAltBackground);
            sappIconAltBackground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BackgroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension sappIconAltBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.key");
            context.ProvideTargetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
            // The alt badge fill resolves from brush.key instead of brush.accent.soft.
            sappIconAltBackground.Value = (object)sappIconAltBackgroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            sappIconAltStyle.Add((global::Avalonia.Styling.SetterBase)sappIconAltBackground);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderBrush" Value="{DynamicResource brush.line}" />
            global::Avalonia.Styling.Setter sappIconAltBorderBrush = new global::Avalonia.Styling.Setter();
            context.PushParent(sappIconAltBorderBrush);
            sappIconAltBorderBrush.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderBrushProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension sappIconAltBorderBrushResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.line");
            context.ProvideTargetProperty = global::Avalonia.Controls.Border.BorderBrushProperty;
            sappIconAltBorderBrush.Value = (object)sappIconAltBorderBrushResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            sappIconAltStyle.Add((global::Avalonia.Styling.SetterBase)sappIconAltBorderBrush);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderThickness" Value="1" />
            sappIconAltStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // The plain badge sets no border. The alt variant adds a 1-unit border in
                // brush.line, and because Width and Height stay at 44, the border takes space
                // inside the badge rather than enlarging it.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderThicknessProperty, Value = (object)new global::Avalonia.Thickness(1, 1, 1, 1)});
            // /Resources/Components/Cards.axaml: <Setter Property="Foreground" Value="{DynamicResource brush.ink}" />
            global::Avalonia.Styling.Setter sappIconAltForeground = new global::Avalonia.Styling.Setter();
            context.PushParent(sappIconAltForeground);
            // The inherited text foreground becomes brush.ink for alt badges, so icon glyphs
            // inside use the ink colour instead of the accent.
            sappIconAltForeground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Documents.TextElement.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension sappIconAltForegroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.ink");
            context.ProvideTargetProperty = global::Avalonia.Controls.Documents.TextElement.ForegroundProperty;
            sappIconAltForeground.Value = (object)sappIconAltForegroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            sappIconAltStyle.Add((global::Avalonia.Styling.SetterBase)sappIconAltForeground);
            context.PopParent();
            // The alt badge style is complete; the label style that follows targets TextBlocks.
            parent.Add((global::Avalonia.Styling.IStyle)sappIconAltStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="TextBlock.sapp-lbl">
            global::Avalonia.Styling.Style sappLabelStyle = new global::Avalonia.Styling.Style();
            context.PushParent(sappLabelStyle);
            // Selector for TextBlocks with the sapp-lbl class, the text under an app tile's badge.
            sappLabelStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.TextBlock)), "sapp-lbl");
            // /Resources/Components/Cards.axaml: <Setter Property="FontFamily" Value="{DynamicResource font.ui}" />
            global::Avalonia.Styling.Setter sappLabelFontFamily = new global::Avalonia.Styling.Setter();
            context.PushParent(sappLabelFontFamily);
            sappLabelFontFamily.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.FontFamilyProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension sappLabelFontFamilyResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"font.ui");
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.FontFamilyProperty;
            sappLabelFontFamily.Value = (object)sappLabelFontFamilyResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            sappLabelStyle.Add((global::Avalonia.Styling.SetterBase)sappLabelFontFamily);
            // /Resources/Components/Cards.axaml: <Setter Property="FontSize" Value="13.5" />
            sappLabelStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // 13.5, the same size as navigation item text, boxed as a double.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.FontSizeProperty, Value = (object)13.5});
            // /Resources/Components/Cards.axaml: <Setter Property="FontWeight" Value="SemiBold" />
            sappLabelStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.FontWeightProperty, Value = (object)global::Avalonia.Media.FontWeight.SemiBold});
            // /Resources/Components/Cards.axaml: <Setter Property="Foreground" Value="{DynamicResource brush.ink}" />
            global::Avalonia.Styling.Setter sappLabelForeground = new global::Avalonia.Styling.Setter();
            context.PushParent(sappLabelForeground);
            sappLabelForeground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.ForegroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension sappLabelForegroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.ink");
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            sappLabelForeground.Value = (object)sappLabelForegroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            sappLabelStyle.Add((global::Avalonia.Styling.SetterBase)sappLabelForeground);
            // /Resources/Components/Cards.axaml: <Setter Property="TextWrapping" Value="Wrap" />
            sappLabelStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // Wrap lets a long label break onto a second line inside the stretched tile
                // instead of being cut off at the tile's edge.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.TextBlock.TextWrappingProperty, Value = (object)global::Avalonia.Media.TextWrapping.Wrap});
            context.PopParent();
            parent.Add((global::Avalonia.Styling.IStyle)sappLabelStyle);

            // /Resources/Components/Cards.axaml: <Style Selector="Border.free-timer-toast">
            global::Avalonia.Styling.Style toastStyle = new global::Avalonia.Styling.Style();
            context.PushParent(toastStyle);
            // Selector for Borders with the free-timer-toast class. It sets surface, outline,
            // shape, padding and shadow, and none of them depend on pointer or enabled state.
            toastStyle.Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)null, typeof(global::Avalonia.Controls.Border)), "free-timer-toast");
            // /Resources/Components/Cards.axaml: <Setter Property="Background" Value="{DynamicResource brush.bar}" />
            global::Avalonia.Styling.Setter toastBackground = new global::Avalonia.Styling.Setter();
            context.PushParent(toastBackground);
            toastBackground.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BackgroundProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension toastBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.bar");
            context.ProvideTargetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
            // The toast background resolves from brush.bar.
            toastBackground.Value = (object)toastBackgroundResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            toastStyle.Add((global::Avalonia.Styling.SetterBase)toastBackground);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderBrush" Value="{DynamicResource brush.accent.soft}" />
            global::Avalonia.Styling.Setter toastBorderBrush = new global::Avalonia.Styling.Setter();
            context.PushParent(toastBorderBrush);
            toastBorderBrush.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderBrushProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension toastBorderBrushResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"brush.accent.soft");
            context.ProvideTargetProperty = global::Avalonia.Controls.Border.BorderBrushProperty;
            // The outline uses brush.accent.soft, which elsewhere in this set is a fill colour, so
            // the toast's 1-unit border is tinted with the accent.
            toastBorderBrush.Value = (object)toastBorderBrushResource.ProvideValue(context)!;
            context.ProvideTargetProperty = null;
            context.PopParent();
            toastStyle.Add((global::Avalonia.Styling.SetterBase)toastBorderBrush);
            // /Resources/Components/Cards.axaml: <Setter Property="BorderThickness" Value="1" />
            toastStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderThicknessProperty, Value = (object)new global::Avalonia.Thickness(1, 1, 1, 1)});
            // /Resources/Components/Cards.axaml: <Setter Property="CornerRadius" Value="14" />
            toastStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.CornerRadiusProperty, Value = (object)new global::Avalonia.CornerRadius(14, 14, 14, 14)});
            // /Resources/Components/Cards.axaml: <Setter Property="Padding" Value="18 13" />
            toastStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // "18 13" expands to Thickness(18, 13, 18, 13) on Decorator.Padding: 18 at the
                // sides and 13 above and below the toast's content.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Decorator.PaddingProperty, Value = (object)new global::Avalonia.Thickness(18, 13, 18, 13)});
            // /Resources/Components/Cards.axaml: <Setter Property="BoxShadow" Value="0 8 26 0 #33000000" />
            toastStyle.Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {
                // BoxShadows.Parse reads the string as offset X 0, offset Y 8, blur 26, spread 0,
                // then the colour. The shadow falls 8 units below the toast, with no sideways
                // shift. A malformed string would throw here, while the styles are being built.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BoxShadowProperty, Value = (object)global::Avalonia.Media.BoxShadows.Parse("0 8 26 0 #33000000")});
            context.PopParent();
            // Last style appended. The collection now holds every style from this method in source
            // order.
            parent.Add((global::Avalonia.Styling.IStyle)toastStyle);

            // This pop matches the push of the root at the start, so the context stack is empty
            // again before the name scope is finished.
            context.PopParent();
            // The name scope is attached only when the root object is a StyledElement. The pattern
            // match checks the runtime type and skips the call otherwise.
            if ((object)root is global::Avalonia.StyledElement styledElement) {
                // Attaching the context's name scope to the root lets named elements registered
                // during loading be found from that element.
                global::Avalonia.Controls.NameScope.SetNameScope(styledElement, context.AvaloniaNameScope);
            }
            // Complete marks the name scope as finished, so no further names are registered in it
            // after this method returns.
            context.AvaloniaNameScope.Complete();
        }
    }
}
