/*
 * Builds in code the visual tree for one row of a library list and returns its root Border. Every
 * part of the row gets its text, visibility or style classes by binding to properties of the row's
 * data context, looked up by name. Taps are routed to the owning LibraryBrowserView when the
 * service provider exposes it as the root object. The export button takes its command from the
 * data context of the nearest ItemsControl and passes the row's Id. The button's accessible name
 * comes from a localisation extension.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.Views.Programming.Library;

public partial class LibraryBrowserView : UserControl
{
    private static partial class LibraryBrowserViewBuilder
    {
        /// <summary>
        /// Builds a fresh tree on each call, so each row gets its own controls and its own
        /// bindings.
        /// </summary>
        public static object BuildLibraryBrowser(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("lib-row");
            // The "sel" class is present only while the item's IsSelected is true, so selection
            // styling follows the data and not the pointer.
            row.BindClass("sel", new Binding("IsSelected"), null);
            // Yields null when the provider has no IRootObjectProvider or its root is not this
            // view type; in that case the row is built without a tap handler.
            var view = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as LibraryBrowserView;
            if (view != null)
            {
                // With Bubble included, taps on child elements such as the texts and badges also
                // reach OnRowTapped, not only taps on the row's own surface.
                row.AddHandler(InputElement.TappedEvent, new EventHandler<TappedEventArgs>(view.OnRowTapped),
                    RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }

            // Columns are bar, name, lock, description, category, version, avatar and button. For
            // example, on a 700 px row the right margin leaves 688 px. The 4, 130 and 96 px
            // columns take 230 px, the Auto columns take their content's width, and the
            // description gets what remains.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("4,130,Auto,*,96,Auto,Auto,Auto"),
                Margin = new Thickness(0, 0, 12, 0)
            };
            row.Child = grid;

            var bar = new Border();
            Grid.SetColumn(bar, 0);
            bar.Classes.Add("lib-bar");
            // Each category class toggles on its own flag, so the bar carries the class of every
            // flag that is true.
            bar.BindClass("lib-bar-finance", new Binding("IsFinance"), null);
            bar.BindClass("lib-bar-geometry", new Binding("IsGeometry"), null);
            bar.BindClass("lib-bar-stats", new Binding("IsStats"), null);
            bar.BindClass("lib-bar-convert", new Binding("IsConvert"), null);
            bar.BindClass("lib-bar-eng", new Binding("IsEng"), null);
            grid.Children.Add(bar);

            var nameText = new TextBlock
            {
                Margin = new Thickness(14, 9, 0, 9),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 1);
            nameText.Classes.Add("lib-name");
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(nameText);

            var lockGlyph = new Path
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Data = Geometry.Parse("M4,7 L4,4.5 A3.5,3.5 0 0 1 11,4.5 L11,7 M2.5,7 L12.5,7 L12.5,14 L2.5,14 Z")
            };
            Grid.SetColumn(lockGlyph, 2);
            lockGlyph.Classes.Add("lib-glyph");
            lockGlyph.Classes.Add("lock");
            // Hidden controls take no layout space, so when IsLocked is false the Auto column
            // shrinks to zero.
            lockGlyph.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
            grid.Children.Add(lockGlyph);

            var descriptionText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            Grid.SetColumn(descriptionText, 3);
            descriptionText.Classes.Add("lib-desc");
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            grid.Children.Add(descriptionText);

            var categoryText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(categoryText, 4);
            // Unlike the Auto columns, this column has a fixed width, so its 96 px stay reserved
            // even when HasCategory is false.
            categoryText.Bind(Visual.IsVisibleProperty, new Binding("HasCategory"));
            categoryText.Classes.Add("lib-catlbl");
            categoryText.BindClass("lib-catlbl-finance", new Binding("IsFinance"), null);
            categoryText.BindClass("lib-catlbl-geometry", new Binding("IsGeometry"), null);
            categoryText.BindClass("lib-catlbl-stats", new Binding("IsStats"), null);
            categoryText.BindClass("lib-catlbl-convert", new Binding("IsConvert"), null);
            categoryText.BindClass("lib-catlbl-eng", new Binding("IsEng"), null);
            categoryText.Bind(TextBlock.TextProperty, new Binding("CategoryLabel"));
            grid.Children.Add(categoryText);

            var versionBadge = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(versionBadge, 5);
            versionBadge.Classes.Add("lib-ver");
            // The version badge and the avatar sit in Auto columns and collapse when HasVersion or
            // HasAuthor is false.
            versionBadge.Bind(Visual.IsVisibleProperty, new Binding("HasVersion"));
            var versionText = new TextBlock();
            versionText.Bind(TextBlock.TextProperty, new Binding("Version"));
            versionBadge.Child = versionText;
            grid.Children.Add(versionBadge);

            var avatar = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(avatar, 6);
            avatar.Classes.Add("lib-ava");
            avatar.Bind(Visual.IsVisibleProperty, new Binding("HasAuthor"));
            // AvatarColor is bound straight to Background, so the item must expose a value a
            // Border background can take.
            avatar.Bind(Border.BackgroundProperty, new Binding("AvatarColor"));
            var initialsText = new TextBlock();
            initialsText.Bind(TextBlock.TextProperty, new Binding("AvatarInitials"));
            avatar.Child = initialsText;
            grid.Children.Add(avatar);

            // Equal fixed and minimum sizes keep the button a 28 by 28 square that style padding
            // cannot grow.
            var exportButton = new Button
            {
                Width = 28,
                Height = 28,
                MinWidth = 28,
                MinHeight = 28,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(exportButton, 7);
            exportButton.Classes.Add("lib-iact");
            // This path runs through the ItemsControl's DataContext, not the row item, so one
            // command on the list's view model serves all rows. With no ItemsControl ancestor the
            // button has no command.
            exportButton.Bind(Button.CommandProperty, new Binding("DataContext.ExportRowCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // The row's Id tells the shared command which item to export.
            exportButton.Bind(Button.CommandParameterProperty, new Binding("Id"));
            object exportName = new LocExtension("programming.library.browser.exportName").ProvideValue(serviceProvider);
            // The extension may return a live binding, which keeps the name current when the
            // language changes, or a plain value, which is set once as text.
            if (exportName is BindingBase exportNameBinding)
                exportButton.Bind(AutomationProperties.NameProperty, exportNameBinding);
            else
                AutomationProperties.SetName(exportButton, exportName?.ToString());

            var moreGlyph = new Path
            {
                Width = 13,
                Height = 4,
                Stretch = Stretch.Uniform,
                Data = Geometry.Parse("M2,2 A1.4,1.4 0 1 0 2,2.01 Z M7,2 A1.4,1.4 0 1 0 7,2.01 Z M12,2 A1.4,1.4 0 1 0 12,2.01 Z")
            };
            // The glyph fill follows the button's Foreground, so it changes colour with whatever
            // states the "lib-iact" style gives the button.
            moreGlyph.Bind(Shape.FillProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            });
            exportButton.Content = moreGlyph;
            grid.Children.Add(exportButton);

            // The caller gets the outer Border, whose Child is the grid holding every column.
            return row;
        }
    }
}
