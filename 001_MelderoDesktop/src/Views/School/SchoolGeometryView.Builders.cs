/*
 * Builds by hand the item controls for the geometry view's lists: palette group buttons and their
 * flyout panels, timeline steps, branch pick rows and object rows, plus the style set that their
 * classes rely on. Each builder returns a new control whose bindings resolve by path at runtime
 * against the item's data context, so one builder serves every item of its list. Buttons find
 * their commands on the data context of the nearest enclosing UserControl and pass their own item
 * as the command parameter. The inspector, saved-transform and working-line rows are handed to
 * SchoolGeometryViewBuilders, and all of those calls get the one shared Services provider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls.Primitives;
using Meldero.Desktop.Controls.Geometry;
using Meldero.Desktop.ViewModels.School.Geometry;

namespace Meldero.Desktop.Views.School;

/// <summary>The item builders the code-built tree names: palette groups, object rows, inspector rows and the rest.</summary>
public sealed partial class SchoolGeometryView
{
    /// <summary>
    /// Created once for the type and passed to every SchoolGeometryViewBuilders call in this class,
    /// including those made through FromBuilder.
    /// </summary>
    private static readonly IServiceProvider Services = XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null);

    /// <summary>The view model this view listens to for the dim filter.</summary>
    private SchoolGeometryViewModel? _sub;

    /// <summary>A group's button on the strip: its glyph and label; a click opens its flyout.</summary>
    private Control BuildPaletteStripGroup()
    {
        var glyph = new GeoGlyph { Width = 20, Height = 20, StrokeThickness = 1.4, HorizontalAlignment = HorizontalAlignment.Center };
        glyph.Bind(GeoGlyph.IconKeyProperty, new ReflectionBinding("IconKey"));
        // The glyph's stroke follows the enclosing button's Foreground, so the icon takes whatever
        // foreground the button's styles give it.
        glyph.Bind(GeoGlyph.StrokeProperty, new ReflectionBinding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) } });
        var label = new TextBlock { FontSize = 9.5, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
        var button = new Button
        {
            Classes = { "gpal-group" },
            Width = 54,
            Margin = new Thickness(3, 2, 3, 2),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = new StackPanel { Spacing = 2, Children = { glyph, label } },
        };
        // While the group's IsActive is true the button carries the "on" class, which
        // GeometryStyles maps to the shared highlight brush.
        button.BindClass("on", new ReflectionBinding("IsActive"), null!);
        button.Bind(ToolTip.TipProperty, new ReflectionBinding("Description"));
        // The item's own data context is the group, so the command is looked up on the view model
        // behind the nearest UserControl ancestor.
        button.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.SelectGroupCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
        // A binding with no path passes the group item itself, so SelectGroupCommand knows which
        // group was clicked.
        button.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        return button;
    }

    /// <summary>An open group in the flyout: its title, description and tool buttons.</summary>
    private Control BuildPaletteFlyoutGroup()
    {
        var title = new TextBlock { Classes = { "gfl-title" }, FontWeight = FontWeight.SemiBold, Margin = new Thickness(10, 10, 10, 0) };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
        var description = new TextBlock { Classes = { "gfl-desc" }, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 2, 10, 6) };
        description.Bind(TextBlock.TextProperty, new ReflectionBinding("Description"));
        // Each tool in the group gets a control from SchoolGeometryViewBuilders.BuildView, wrapped
        // by FromBuilder.
        var tools = new ItemsControl { Margin = new Thickness(6, 0, 6, 6), ItemTemplate = FromBuilder(SchoolGeometryViewBuilders.BuildView) };
        tools.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Tools"));
        var group = new Border { Child = new StackPanel { Children = { title, description, tools } } };
        // The background comes from a resource observable rather than a fixed brush, so it changes
        // when the "brush.surface" resource changes.
        group.Bind(Border.BackgroundProperty, group.GetResourceObservable("brush.surface"));
        // Every group has a panel in the flyout, and only the one whose IsActive is true is shown.
        group.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsActive"));
        return group;
    }

    /// <summary>One step of the construction timeline.</summary>
    private Control BuildTrainingStep()
    {
        var caption = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        caption.Bind(TextBlock.TextProperty, new ReflectionBinding("Caption"));
        var step = new Border { Classes = { "gtrain-step" }, Padding = new Thickness(10, 5, 10, 5), Child = caption };
        // The current step carries "on", which the gtrain-step.on style paints with the highlight
        // brush.
        step.BindClass("on", new ReflectionBinding("IsCurrent"), null!);
        return step;
    }

    /// <summary>One offered point of a pick with several answers.</summary>
    private Control BuildBranchTarget()
    {
        var text = new TextBlock { FontSize = 12 };
        // With no path, the whole target item goes to the BranchCoord converter, which produces
        // the text shown.
        text.Bind(TextBlock.TextProperty, new ReflectionBinding { Converter = GeometryConverters.BranchCoord });
        return new Border { Classes = { "g-branch-row" }, Padding = new Thickness(4, 2, 4, 2), Child = text };
    }

    /// <summary>
    /// Unlike the builders above, these three rows are made by SchoolGeometryViewBuilders and cast
    /// to Control.
    /// </summary>
    private Control BuildInspectorRow() => (Control)SchoolGeometryViewBuilders.BuildGeometryGrid(Services);

    private Control BuildSavedTransform() => (Control)SchoolGeometryViewBuilders.BuildSavedBorder(Services);

    private Control BuildPushedWorkingLine() => (Control)SchoolGeometryViewBuilders.BuildTapePushedRow(Services);

    /// <summary>An object row: glyph, name and dependency; a click selects it, the eye hides it.</summary>
    private Control BuildObjectRow()
    {
        var glyph = new TextBlock { Classes = { "gobj-glyph" }, Width = 20 };
        glyph.Bind(TextBlock.TextProperty, new ReflectionBinding("TypeGlyph"));
        // The glyph colour is worked out from the object's Hue by the HueRoleBrush converter.
        glyph.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("Hue") { Converter = GeometryConverters.HueRoleBrush });
        var label = new TextBlock { Classes = { "gobj-label" }, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
        var dependency = new TextBlock { Classes = { "gobj-dep" }, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(dependency, 2);
        dependency.Bind(TextBlock.TextProperty, new ReflectionBinding("Dependency"));
        var eye = new Button { Classes = { "gm-pin" } };
        Grid.SetColumn(eye, 3);
        // The eye's content is chosen from IsVisible by the EyeIcon converter, so it changes when
        // the object is shown or hidden.
        eye.Bind(ContentControl.ContentProperty, new ReflectionBinding("IsVisible") { Converter = GeometryConverters.EyeIcon });
        // The eye sends the row's object to ToggleVisibilityCommand on the enclosing view's view
        // model, while the row button itself sends it to SelectObjectRowCommand.
        eye.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.ToggleVisibilityCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
        eye.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        var row = new Button
        {
            Classes = { "gobj-row" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new Grid { ColumnDefinitions = new ColumnDefinitions("26,Auto,*,Auto"), Children = { glyph, label, dependency, eye } },
        };
        // "selected" swaps the row's transparent background for the highlight brush. "undefined"
        // follows the object's IsUndefined flag.
        row.BindClass("selected", new ReflectionBinding("IsSelected"), null!);
        row.BindClass("undefined", new ReflectionBinding("IsUndefined"), null!);
        row.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.SelectObjectRowCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } });
        row.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        return row;
    }

    /// <summary>The few looks the tree's classes need: the chosen tool, group, object row and step.</summary>
    private static Styles GeometryStyles()
    {
        // One brush instance is shared by every highlighted state: the chosen group, the selected
        // object row and the current step.
        var on = new SolidColorBrush(Color.Parse("#F6E2D8"));
        // Builds a style with a single setter, so every entry below changes exactly one property.
        Style Look(Func<Selector?, Selector> selector, AvaloniaProperty property, object value) =>
            new(selector) { Setters = { new Setter(property, value) } };
        return new Styles
        {
            Look(x => x.OfType<Button>().Class("on"), TemplatedControl.BackgroundProperty, on),
            Look(x => x.OfType<Button>().Class("gobj-row"), TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Look(x => x.OfType<Button>().Class("gobj-row").Class("selected"), TemplatedControl.BackgroundProperty, on),
            Look(x => x.OfType<Button>().Class("gpal-tool"), Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            Look(x => x.OfType<Border>().Class("gtrain-step").Class("on"), Border.BackgroundProperty, on),
            Look(x => x.OfType<Border>().Class("gpanel-insp-header"), Decorator.PaddingProperty, new Thickness(14, 12, 14, 12)),
            Look(x => x.OfType<Border>().Class("gpanel-obj-header"), Decorator.PaddingProperty, new Thickness(14, 8, 14, 4)),
            Look(x => x.OfType<Border>().Class("gpanel-tape"), Decorator.PaddingProperty, new Thickness(14, 10, 14, 12)),
            Look(x => x.OfType<Border>().Class("g-entry"), Border.BackgroundProperty, Brushes.White),
            Look(x => x.OfType<Border>().Class("g-error"), Border.BackgroundProperty, Brushes.White),
            Look(x => x.OfType<Border>().Class("g-prompt"), Border.BackgroundProperty, Brushes.White),
            Look(x => x.OfType<Border>().Class("ghead"), Decorator.PaddingProperty, new Thickness(12, 6, 12, 6)),
            Look(x => x.OfType<TextBlock>().Class("gexplain-body"), TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            Look(x => x.OfType<Border>().Class("gtrain-verdict").Descendant().OfType<TextBlock>(), TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            Look(x => x.OfType<TextBlock>().Class("gm-k"), Layoutable.MarginProperty, new Thickness(0, 0, 10, 0)),
            Look(x => x.OfType<TextBlock>().Class("gm-v"), TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Look(x => x.OfType<Border>().Class("g-entry"), Decorator.PaddingProperty, new Thickness(10, 6, 10, 6)),
            Look(x => x.OfType<Border>().Class("g-error"), Decorator.PaddingProperty, new Thickness(10, 6, 10, 6)),
        };
    }

    /// <summary>
    /// Turns a builder into a data template that ignores the item and namescope and calls the
    /// builder with Services each time an item is realised. The new control then takes the item as
    /// its data context from its container.
    /// </summary>
    private static IDataTemplate FromBuilder(Func<IServiceProvider, object> build) => new FuncDataTemplate<object>((_, _) => (Control)build(Services));
}
