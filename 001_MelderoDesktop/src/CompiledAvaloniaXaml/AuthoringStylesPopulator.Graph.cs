/*
 * Builds seventeen control styles in code and appends them to the given Styles collection, in the
 * order written. Three local helpers do the repeated work. One makes a setter with a constant
 * value. One makes a setter whose value comes from a dynamic resource key, resolved through the
 * service provider. One builds the selector for a button's templated content presenter in a given
 * class and state. Because each style is added as soon as its setters are filled in, the add order
 * decides which of two matching styles wins a property they both set.
 */
#pragma warning disable 612,618
#nullable disable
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
    /// Only appends and never clears, so calling it twice on the same collection adds every style a
    /// second time.
    /// </summary>
    public static void PopulateGraphStyles(IServiceProvider serviceProvider, Styles styles)
    {
      Setter Fixed(AvaloniaProperty property, object value) => new Setter { Property = property, Value = value };
      // The value is produced by a DynamicResourceExtension, so the setter follows the resource
      // under that key if the resource changes, instead of holding a brush copied now. The service
      // provider passed to the method must support that lookup.
      Setter Resource(AvaloniaProperty property, string key) => new Setter { Property = property, Value = new DynamicResourceExtension(key).ProvideValue(serviceProvider) };
      // The state is appended as one more class on the button. For example,
      // ButtonPresenter("graph-tool", ":pointerover") yields Button.graph-tool:pointerover
      // /template/ ContentPresenter#PART_ContentPresenter, and a plain class such as "on" works
      // the same way.
      Selector ButtonPresenter(string buttonClass, string state) => Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Class(Selectors.OfType((Selector)null, typeof(Button)), buttonClass), state)), typeof(ContentPresenter)), "PART_ContentPresenter");

      // A null base selector with OfType matches any Border in scope, narrowed here to those
      // carrying the func-row class.
      var funcRow = new Style { Selector = Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "func-row") };
      funcRow.Add(Resource(Border.BackgroundProperty, "brush.screen"));
      funcRow.Add(Resource(Border.BorderBrushProperty, "brush.line"));
      funcRow.Add(Fixed(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
      funcRow.Add(Fixed(Border.CornerRadiusProperty, new CornerRadius(11, 11, 11, 11)));
      styles.Add(funcRow);

      var funcRowHover = new Style { Selector = Selectors.Class(Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "func-row"), ":pointerover") };
      funcRowHover.Add(Resource(Border.BorderBrushProperty, "brush.op.border"));
      styles.Add(funcRowHover);

      // Added after the hover style, so a row that is both hovered and marked error shows the
      // negative brush.
      var funcRowError = new Style { Selector = Selectors.Class(Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "func-row"), "error") };
      funcRowError.Add(Resource(Border.BorderBrushProperty, "brush.semantic.negative"));
      styles.Add(funcRowError);

      // :focus-within matches while the row or any descendant has focus. Being the last func-row
      // style, it overrides both the hover and the error border brush, and it thickens the border
      // from 1 to 1.5.
      var funcRowFocus = new Style { Selector = Selectors.Class(Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "func-row"), ":focus-within") };
      funcRowFocus.Add(Resource(Border.BorderBrushProperty, "brush.accent"));
      funcRowFocus.Add(Fixed(Border.BorderThicknessProperty, new Thickness(1.5, 1.5, 1.5, 1.5)));
      styles.Add(funcRowFocus);

      // Strips the text box's own padding, border and minimum height so the surrounding func-row
      // border supplies the visible frame. A MinHeight of 0 lets the box shrink to its text.
      var funcExpr = new Style { Selector = Selectors.Class(Selectors.OfType((Selector)null, typeof(TextBox)), "func-expr") };
      funcExpr.Add(Fixed(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)));
      funcExpr.Add(Fixed(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
      funcExpr.Add(Fixed(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)));
      funcExpr.Add(Fixed(Layoutable.MinHeightProperty, 0.0));
      funcExpr.Add(Resource(TemplatedControl.ForegroundProperty, "brush.ink"));
      styles.Add(funcExpr);

      // Reaches inside the TextBox template to the Border named PART_BorderElement and sets its
      // fill and thickness directly, so the result does not rest on how the template passes the
      // outer properties down.
      var funcExprBorder = new Style { Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.OfType((Selector)null, typeof(TextBox)), "func-expr")), typeof(Border)), "PART_BorderElement") };
      funcExprBorder.Add(Fixed(Border.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)));
      funcExprBorder.Add(Fixed(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
      styles.Add(funcExprBorder);

      // Repeats the zero thickness for the focused state and also replaces the border brush there.
      var funcExprFocusBorder = new Style { Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Class(Selectors.OfType((Selector)null, typeof(TextBox)), "func-expr"), ":focus")), typeof(Border)), "PART_BorderElement") };
      funcExprFocusBorder.Add(Fixed(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
      funcExprFocusBorder.Add(Fixed(Border.BorderBrushProperty, new ImmutableSolidColorBrush(16777215u)));
      styles.Add(funcExprFocusBorder);

      var addFunction = new Style { Selector = Selectors.Class(Selectors.OfType((Selector)null, typeof(Button)), "add-function") };
      addFunction.Add(Fixed(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)));
      addFunction.Add(Resource(TemplatedControl.BorderBrushProperty, "brush.op.border"));
      addFunction.Add(Fixed(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
      addFunction.Add(Fixed(TemplatedControl.CornerRadiusProperty, new CornerRadius(11, 11, 11, 11)));
      addFunction.Add(Fixed(TemplatedControl.PaddingProperty, new Thickness(11, 10, 11, 10)));
      addFunction.Add(Fixed(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
      styles.Add(addFunction);

      // Recolours the template's content presenter rather than the Button, so the hover colours
      // land on the element the template draws.
      var addFunctionHover = new Style { Selector = ButtonPresenter("add-function", ":pointerover") };
      addFunctionHover.Add(Resource(ContentPresenter.BackgroundProperty, "brush.accent.soft"));
      addFunctionHover.Add(Resource(ContentPresenter.BorderBrushProperty, "brush.op.border"));
      styles.Add(addFunctionHover);

      var traceCard = new Style { Selector = Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "trace-card") };
      traceCard.Add(Resource(Border.BackgroundProperty, "brush.surface"));
      traceCard.Add(Resource(Border.BorderBrushProperty, "brush.line"));
      traceCard.Add(Fixed(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
      traceCard.Add(Fixed(Border.CornerRadiusProperty, new CornerRadius(12, 12, 12, 12)));
      // Trace cards and table cards set identical values, including this shadow string. Changing
      // the look of one card type without the other means editing only its own block.
      traceCard.Add(Fixed(Border.BoxShadowProperty, BoxShadows.Parse("0 8 24 -10 #2A1A1206")));
      styles.Add(traceCard);

      var tableCard = new Style { Selector = Selectors.Class(Selectors.OfType((Selector)null, typeof(Border)), "table-card") };
      tableCard.Add(Resource(Border.BackgroundProperty, "brush.surface"));
      tableCard.Add(Resource(Border.BorderBrushProperty, "brush.line"));
      tableCard.Add(Fixed(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
      tableCard.Add(Fixed(Border.CornerRadiusProperty, new CornerRadius(12, 12, 12, 12)));
      tableCard.Add(Fixed(Border.BoxShadowProperty, BoxShadows.Parse("0 8 24 -10 #2A1A1206")));
      styles.Add(tableCard);

      // gsolve-action buttons take their colours and font from resource keys. Only size, padding,
      // corners and alignment are fixed here.
      var solveAction = new Style { Selector = Selectors.Class(Selectors.OfType((Selector)null, typeof(Button)), "gsolve-action") };
      solveAction.Add(Resource(TemplatedControl.BackgroundProperty, "brush.key"));
      solveAction.Add(Resource(TemplatedControl.ForegroundProperty, "brush.ink"));
      solveAction.Add(Resource(TemplatedControl.BorderBrushProperty, "brush.line"));
      solveAction.Add(Fixed(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
      solveAction.Add(Fixed(TemplatedControl.CornerRadiusProperty, new CornerRadius(9, 9, 9, 9)));
      solveAction.Add(Fixed(TemplatedControl.PaddingProperty, new Thickness(10, 7, 10, 7)));
      solveAction.Add(Resource(TemplatedControl.FontFamilyProperty, "font.ui"));
      solveAction.Add(Fixed(TemplatedControl.FontSizeProperty, 12.5));
      solveAction.Add(Fixed(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
      styles.Add(solveAction);

      var solveActionHover = new Style { Selector = ButtonPresenter("gsolve-action", ":pointerover") };
      solveActionHover.Add(Resource(ContentPresenter.BackgroundProperty, "brush.accent.soft"));
      solveActionHover.Add(Resource(ContentPresenter.BorderBrushProperty, "brush.op.border"));
      styles.Add(solveActionHover);

      // Stretching horizontally makes each graph-tool button fill the width its parent gives it,
      // with the content centred inside.
      var graphTool = new Style { Selector = Selectors.Class(Selectors.OfType((Selector)null, typeof(Button)), "graph-tool") };
      graphTool.Add(Resource(TemplatedControl.BackgroundProperty, "brush.key"));
      graphTool.Add(Resource(TemplatedControl.ForegroundProperty, "brush.ink"));
      graphTool.Add(Resource(TemplatedControl.BorderBrushProperty, "brush.line"));
      graphTool.Add(Fixed(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
      graphTool.Add(Fixed(TemplatedControl.CornerRadiusProperty, new CornerRadius(11, 11, 11, 11)));
      graphTool.Add(Fixed(TemplatedControl.PaddingProperty, new Thickness(12, 12, 12, 12)));
      graphTool.Add(Resource(TemplatedControl.FontFamilyProperty, "font.ui"));
      graphTool.Add(Fixed(TemplatedControl.FontWeightProperty, FontWeight.Medium));
      graphTool.Add(Fixed(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
      graphTool.Add(Fixed(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
      styles.Add(graphTool);

      var graphToolHover = new Style { Selector = ButtonPresenter("graph-tool", ":pointerover") };
      // Only the presenter background changes on hover; the border brush from the base graph-tool
      // style stays.
      graphToolHover.Add(Resource(ContentPresenter.BackgroundProperty, "brush.key.hover"));
      styles.Add(graphToolHover);

      // "on" is an ordinary class, not a pseudo-class, so this applies only while the button's
      // Classes contain it.
      var graphToolOn = new Style { Selector = Selectors.Class(Selectors.Class(Selectors.OfType((Selector)null, typeof(Button)), "graph-tool"), "on") };
      graphToolOn.Add(Resource(TemplatedControl.ForegroundProperty, "brush.accent"));
      graphToolOn.Add(Fixed(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
      styles.Add(graphToolOn);

      // Added after the hover presenter style, so an "on" button under the pointer keeps the soft
      // accent background rather than the hover key colour.
      var graphToolOnPresenter = new Style { Selector = ButtonPresenter("graph-tool", "on") };
      graphToolOnPresenter.Add(Resource(ContentPresenter.BackgroundProperty, "brush.accent.soft"));
      graphToolOnPresenter.Add(Resource(ContentPresenter.BorderBrushProperty, "brush.op.border"));
      styles.Add(graphToolOnPresenter);
    }
  }
}
#pragma warning restore 612,618
