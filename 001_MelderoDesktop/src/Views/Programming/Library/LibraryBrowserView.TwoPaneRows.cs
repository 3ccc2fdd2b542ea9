/*
 * Builds, in code, the visual for each row of the two-pane library list, plus the wrap panel that
 * lays items out horizontally. Every binding without a source resolves against the row's data
 * context, which is the item. BuildRowTemplate lays the row out as a three-column grid: a category
 * colour bar, a body with name, badges and description, and a version label. Row taps are sent to
 * the hosting LibraryBrowserView, found through the root object provider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Programming;
using System;

namespace Meldero.Desktop.Views.Programming.Library;

public partial class LibraryBrowserView : UserControl
{
    private static partial class LibraryBrowserViewBuilder
    {
        public static object BuildRowTemplate(IServiceProvider serviceProvider)
        {
            // The root object is cast to LibraryBrowserView so that taps on any row reach that
            // view's OnRowTapped.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider));
            var view = (LibraryBrowserView)rootProvider.RootObject;

            var row = new Border();
            row.Classes.Add("lib-tp-row");
            // The "sel" class is added or removed as the item's IsSelected changes, so styles can
            // highlight the selected row.
            row.BindClass("sel", new Binding("IsSelected"), null);
            // The last argument is false, so taps that a child has already marked handled do not
            // reach OnRowTapped.
            row.AddHandler(InputElement.TappedEvent,
                new EventHandler<TappedEventArgs>(view.OnRowTapped),
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                false);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("4,*,Auto")
            };
            row.Child = grid;

            var bar = new Border();
            Grid.SetColumn(bar, 0);
            bar.Classes.Add("lib-bar");
            // Each category flag toggles its own class on the bar; if several are true at once,
            // all of their classes are applied together.
            bar.BindClass("lib-bar-finance", new Binding("IsFinance"), null);
            bar.BindClass("lib-bar-geometry", new Binding("IsGeometry"), null);
            bar.BindClass("lib-bar-stats", new Binding("IsStats"), null);
            bar.BindClass("lib-bar-convert", new Binding("IsConvert"), null);
            bar.BindClass("lib-bar-eng", new Binding("IsEng"), null);
            grid.Children.Add(bar);

            var body = new StackPanel
            {
                Margin = new Thickness(12, 11, 12, 11),
                Spacing = 3
            };
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            body.Children.Add(header);

            var name = new TextBlock
            {
                FontSize = 13.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            name.Classes.Add("lib-name");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            header.Children.Add(name);

            var lockGlyph = new Path
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            lockGlyph.Classes.Add("lib-glyph");
            lockGlyph.Classes.Add("lock");
            // The lock glyph is only visible while IsLocked is true; its look comes from the
            // "lib-glyph" and "lock" style classes.
            lockGlyph.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
            lockGlyph.Data = Geometry.Parse("M4,7 L4,4.5 A3.5,3.5 0 0 1 11,4.5 L11,7 M2.5,7 L12.5,7 L12.5,14 L2.5,14 Z");
            header.Children.Add(lockGlyph);

            var conflictBadge = new Border
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            conflictBadge.Classes.Add("lib-badge");
            conflictBadge.Classes.Add("conflict");
            conflictBadge.Bind(Visual.IsVisibleProperty, new Binding("HasConflict"));
            header.Children.Add(conflictBadge);

            var conflictContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            conflictBadge.Child = conflictContent;

            var conflictGlyph = new Path
            {
                Width = 11,
                Height = 11,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                StrokeThickness = 1.5,
                StrokeLineCap = PenLineCap.Round
            };
            // The stroke comes from a resource observable rather than a one-time lookup, so the
            // glyph picks up a new brush when the resource changes, for example on a theme switch.
            conflictGlyph.Bind(Shape.StrokeProperty, conflictGlyph.GetResourceObservable("brush.semantic.negative"));
            conflictGlyph.Data = Geometry.Parse("M5.5,1 A4.5,4.5 0 1 0 5.5,10 A4.5,4.5 0 1 0 5.5,1 M5.5,3 L5.5,6 M5.5,7.5 L5.5,7.6");
            conflictContent.Children.Add(conflictGlyph);

            var conflictLabel = new TextBlock();
            // The localisation extension may return either a binding or a plain value. A binding
            // is attached so the label can update; any other value is shown as its string, and
            // null leaves the label empty.
            var conflictText = new LocExtension("programming.library.browser.conflictBadge").ProvideValue(serviceProvider);
            if (conflictText is BindingBase conflictBinding)
                conflictLabel.Bind(TextBlock.TextProperty, conflictBinding);
            else
                conflictLabel.Text = conflictText?.ToString();
            conflictContent.Children.Add(conflictLabel);

            var description = new TextBlock
            {
                FontSize = 11.5
            };
            description.Classes.Add("lib-desc");
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            // The description is hidden while HasDescription is false, so rows without one take no
            // extra height.
            description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
            body.Children.Add(description);

            var version = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(version, 2);
            version.Classes.Add("lib-tp-ver");
            version.Bind(Visual.IsVisibleProperty, new Binding("HasVersion"));
            version.Bind(TextBlock.TextProperty, new Binding("Version"));
            grid.Children.Add(version);

            return row;
        }

        public static object BuildWrapPanelTemplate(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Orientation is set at template priority, so a local value set on the panel itself
            // takes precedence over it.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }
    }
}
