/*
 * Builds one library card in code instead of XAML, for the card template of a LibraryBrowserView.
 * BuildViewTree takes the view from the service provider, so that taps on any card go to the
 * view's OnRowTapped handler. Every data-driven property is a path binding made by RowBinding, so
 * it reads the card's DataContext, which is one row item. BindCategoryClasses turns the row's
 * category flags into prefixed style classes on the top bar, the dot and the category label. The
 * tag list uses BuildCardTagPanel and BuildTagBorder for its panel and item visuals.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using Shape = Avalonia.Controls.Shapes.Shape;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.Programming.Library;

public partial class LibraryBrowserView : UserControl
{
    private static partial class LibraryBrowserViewBuilder
    {
        /// <summary>Builds one library card: a category bar on top, a footer with category,
        /// version and author avatar, and the name, description and tags in between.</summary>
        public static object BuildViewTree(IServiceProvider serviceProvider)
        {
            // The provider must supply an IRootObjectProvider whose root is a LibraryBrowserView,
            // otherwise the cast throws.
            var root = (LibraryBrowserView)((IRootObjectProvider)serviceProvider
                .GetService(typeof(IRootObjectProvider))!).RootObject;

            var card = new Border { Margin = new Thickness(6) };
            card.Classes.Add("lib-card");
            // The binding has no source, so the "sel" class follows IsSelected on the card's own
            // DataContext.
            card.BindClass("sel", RowBinding("IsSelected"), null);
            // Bubble lets a tap on any child of the card reach OnRowTapped. Passing false means a
            // tap that a child has already handled does not reach it.
            card.AddHandler(InputElement.TappedEvent,
                new EventHandler<TappedEventArgs>(root.OnRowTapped),
                RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

            // Order of adding matters: the docked top bar and footer go in first, so the body,
            // added last, fills the space that is left.
            var layout = new DockPanel { LastChildFill = true };
            card.Child = layout;

            // Category colour bar
            var topBar = new Border();
            layout.Children.Add(topBar);
            DockPanel.SetDock(topBar, Dock.Top);
            topBar.Classes.Add("lib-card-top");
            // With IsGeometry true, for example, the bar gets the class "lib-bar-geometry".
            BindCategoryClasses(topBar, "lib-bar-");

            // Footer: category, version, author avatar
            var footer = new Border();
            layout.Children.Add(footer);
            DockPanel.SetDock(footer, Dock.Bottom);
            footer.Classes.Add("lib-card-foot");

            // The category takes the remaining width, while the version and avatar size to their
            // content at the right edge.
            var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            footer.Child = footerGrid;

            var category = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            footerGrid.Children.Add(category);
            Grid.SetColumn(category, 0);
            // When HasCategory is false the first column stays empty, but the version and avatar
            // keep their columns.
            category.Bind(Visual.IsVisibleProperty, RowBinding("HasCategory"));

            var dot = new Border { VerticalAlignment = VerticalAlignment.Center };
            category.Children.Add(dot);
            dot.Classes.Add("lib-dot");
            BindCategoryClasses(dot, "lib-cat-");

            var categoryLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            category.Children.Add(categoryLabel);
            categoryLabel.Classes.Add("lib-catlbl");
            BindCategoryClasses(categoryLabel, "lib-catlbl-");
            categoryLabel.Bind(TextBlock.TextProperty, RowBinding("CategoryLabel"));

            var version = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            footerGrid.Children.Add(version);
            Grid.SetColumn(version, 1);
            version.Classes.Add("lib-ver");
            version.Bind(Visual.IsVisibleProperty, RowBinding("HasVersion"));
            var versionText = new TextBlock();
            version.Child = versionText;
            versionText.Bind(TextBlock.TextProperty, RowBinding("Version"));

            var avatar = new Border { VerticalAlignment = VerticalAlignment.Center };
            footerGrid.Children.Add(avatar);
            Grid.SetColumn(avatar, 2);
            avatar.Classes.Add("lib-ava");
            avatar.Bind(Visual.IsVisibleProperty, RowBinding("HasAuthor"));
            avatar.Bind(Border.BackgroundProperty, RowBinding("AvatarColor"));
            var avatarText = new TextBlock();
            avatar.Child = avatarText;
            avatarText.Bind(TextBlock.TextProperty, RowBinding("AvatarInitials"));

            // Body: name with markers, description, tags
            var body = new StackPanel { Margin = new Thickness(15, 14, 15, 14), Spacing = 9 };
            layout.Children.Add(body);

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            body.Children.Add(header);

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            header.Children.Add(name);
            name.Classes.Add("lib-name");
            name.Bind(TextBlock.TextProperty, RowBinding("Name"));

            var lockGlyph = new ShapePath { VerticalAlignment = VerticalAlignment.Center };
            header.Children.Add(lockGlyph);
            lockGlyph.Classes.Add("lib-glyph");
            lockGlyph.Classes.Add("lock");
            lockGlyph.Bind(Visual.IsVisibleProperty, RowBinding("IsLocked"));
            // Draws a shackle arc from x 4 to 11 above a closed body rectangle spanning 2.5 to
            // 12.5 by 7 to 14.
            lockGlyph.Data = Geometry.Parse(
                "M4,7 L4,4.5 A3.5,3.5 0 0 1 11,4.5 L11,7 M2.5,7 L12.5,7 L12.5,14 L2.5,14 Z");

            var conflict = new Border { VerticalAlignment = VerticalAlignment.Center };
            header.Children.Add(conflict);
            conflict.Classes.Add("lib-badge");
            conflict.Classes.Add("conflict");
            conflict.Bind(Visual.IsVisibleProperty, RowBinding("HasConflict"));

            var conflictContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            conflict.Child = conflictContent;

            var conflictGlyph = new ShapePath
            {
                Width = 11,
                Height = 11,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            conflictContent.Children.Add(conflictGlyph);
            // A dynamic resource lets the stroke follow theme or resource changes after the card
            // is built.
            conflictGlyph.Bind(Shape.StrokeProperty,
                new DynamicResourceExtension("brush.semantic.negative").ProvideValue(serviceProvider));
            conflictGlyph.StrokeThickness = 1.5;
            conflictGlyph.StrokeLineCap = PenLineCap.Round;
            // Two half arcs of radius 4.5 make a circle centred on 5.5,5.5, and the segments
            // inside it form an exclamation mark. The 0.1-long segment shows as a dot only because
            // of the round line cap. Stretch.Uniform scales the shape to the 11 by 11 box.
            conflictGlyph.Data = Geometry.Parse(
                "M5.5,1 A4.5,4.5 0 1 0 5.5,10 A4.5,4.5 0 1 0 5.5,1 M5.5,3 L5.5,6 M5.5,7.5 L5.5,7.6");

            var conflictText = new TextBlock();
            conflictContent.Children.Add(conflictText);
            var conflictLabel = new LocExtension("programming.library.browser.conflictBadge")
                .ProvideValue(serviceProvider);
            // The localisation extension may return a binding or a plain value, so both are
            // handled. A null value leaves the text null.
            if (conflictLabel is BindingBase conflictBinding)
                conflictText.Bind(TextBlock.TextProperty, conflictBinding);
            else
                conflictText.Text = conflictLabel?.ToString();

            // Long descriptions wrap and stop after three lines with a character ellipsis.
            // MaxWidth caps the wrap width at 1000.
            var description = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 1000,
                MaxLines = 3,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            body.Children.Add(description);
            description.Classes.Add("lib-desc");
            description.Bind(Visual.IsVisibleProperty, RowBinding("HasDescription"));
            description.Bind(TextBlock.TextProperty, RowBinding("Description"));

            var tags = new ItemsControl();
            body.Children.Add(tags);
            tags.Bind(ItemsControl.ItemsSourceProperty, RowBinding("Tags"));
            tags.Bind(Visual.IsVisibleProperty, RowBinding("HasTags"));
            // The template makes a fresh panel for each card's tag list.
            tags.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildCardTagPanel(serviceProvider));
            // Both lambda arguments are discarded, so each tag visual sees its tag string only
            // through its DataContext.
            tags.ItemTemplate = new FuncDataTemplate<string>(
                (_, _) => (Control)BuildTagBorder(serviceProvider));

            return card;
        }

        /// <summary>
        /// Paths are plain strings checked only at runtime, so a misspelt property gives no value
        /// rather than a compile error.
        /// </summary>
        private static BindingBase RowBinding(string path) => new Binding(path);

        /// <summary>
        /// Each of the five flags toggles its own class. If several flags are true, all their
        /// classes apply. If none is true, only the base classes stay.
        /// </summary>
        private static void BindCategoryClasses(StyledElement element, string prefix)
        {
            element.BindClass(prefix + "finance", RowBinding("IsFinance"), null);
            element.BindClass(prefix + "geometry", RowBinding("IsGeometry"), null);
            element.BindClass(prefix + "stats", RowBinding("IsStats"), null);
            element.BindClass(prefix + "convert", RowBinding("IsConvert"), null);
            element.BindClass(prefix + "eng", RowBinding("IsEng"), null);
        }
    }
}
