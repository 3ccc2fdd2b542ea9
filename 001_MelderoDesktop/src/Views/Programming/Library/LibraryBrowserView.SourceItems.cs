/*
 * Builds the visual tree, in code, for one library source entry: a button holding a three-column
 * grid with a kind glyph, the display name and a right-hand slot. Every part binds by property
 * name to the item set as DataContext. The button takes its command from the nearest ItemsControl
 * ancestor's DataContext and passes the item's Id as the parameter. The count, the lock and the
 * offline panel all share the right column. Which of them shows depends only on their bound
 * visibility flags, and the code does not make those flags exclusive. The service provider is used
 * only to resolve the localised offline label.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using Path = Avalonia.Controls.Shapes.Path;
using Shape = Avalonia.Controls.Shapes.Shape;

namespace Meldero.Desktop.Views.Programming.Library;

public partial class LibraryBrowserView : UserControl
{
    /// <summary>
    /// Item template for one library source: kind glyph, display name, and on the
    /// right either the item count, a lock, or the offline marker.
    /// </summary>
    private static partial class LibraryBrowserViewBuilder
    {
        public static object BuildView(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("libf-src");
            // Adds or removes the "active" class as the item's Selected value changes. The
            // converter argument is null, so the value is used as it is.
            button.BindClass("active", new Binding("Selected"), null);
            // Binds through the ancestor ItemsControl's DataContext because the button's own
            // DataContext is the item. Without such an ancestor the binding does not resolve and
            // the button has no command.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectSourceCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            button.Bind(Button.CommandParameterProperty, new Binding("Id"));
            button.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));

            // The Auto, star, Auto layout gives the name all leftover width. A long name is then
            // cut with an ellipsis rather than pushing the right-hand column out of view.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            button.Content = grid;

            // All four glyphs are added to this one 18×18 cell and overlap. Each is visible only
            // while its own flag is true, so if several flags are true at once they draw on top of
            // each other.
            var glyphHost = new Panel
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(0, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(glyphHost, 0);
            glyphHost.Children.Add(CreateGlyph("IsAggregateGlyph",
                "M8,1 L15,5 L8,9 L1,5 Z M1,8 L8,12 L15,8 M1,11 L8,15 L15,11"));
            glyphHost.Children.Add(CreateGlyph("IsHomeGlyph",
                "M1,7 L8,1 L15,7 M3,6 L3,14 L13,14 L13,6"));
            glyphHost.Children.Add(CreateGlyph("IsGlobeGlyph",
                "M8,1 A7,7 0 1 0 8,15 A7,7 0 1 0 8,1 M1,8 L15,8 M8,1 A4,7 0 0 0 8,15 A4,7 0 0 0 8,1"));
            glyphHost.Children.Add(CreateGlyph("IsNetworkGlyph",
                "M8,1 A2,2 0 1 0 8,5 A2,2 0 1 0 8,1 M3,11 A2,2 0 1 0 3,15 A2,2 0 1 0 3,11 M13,11 A2,2 0 1 0 13,15 A2,2 0 1 0 13,11 M8,5 L8,8 M8,8 L3,11 M8,8 L13,11"));
            grid.Children.Add(glyphHost);

            var nameText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 1);
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            grid.Children.Add(nameText);

            var countText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            countText.Classes.Add("libf-ct");
            Grid.SetColumn(countText, 2);
            countText.Bind(Visual.IsVisibleProperty, new Binding("ShowCount"));
            countText.Bind(TextBlock.TextProperty, new Binding("Count"));
            grid.Children.Add(countText);

            var lockGlyph = new Path
            {
                Width = 13,
                Height = 13,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                StrokeThickness = 1.5,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Data = Geometry.Parse("M3,6 L3,4 A3,3 0 0 1 9,4 L9,6 M2,6 L10,6 L10,12 L2,12 Z")
            };
            Grid.SetColumn(lockGlyph, 2);
            lockGlyph.Bind(Visual.IsVisibleProperty, new Binding("ShowLock"));
            // Takes the stroke from the "brush.ink.dim" resource as an observable, so the colour
            // updates when that resource's value changes.
            lockGlyph.Bind(Shape.StrokeProperty, lockGlyph.GetResourceObservable("brush.ink.dim"));
            grid.Children.Add(lockGlyph);

            var offlinePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(offlinePanel, 2);
            offlinePanel.Bind(Visual.IsVisibleProperty, new Binding("Offline"));

            var staleDot = new Border { VerticalAlignment = VerticalAlignment.Center };
            staleDot.Classes.Add("libf-stale-dot");
            offlinePanel.Children.Add(staleDot);

            var staleText = new TextBlock();
            staleText.Classes.Add("libf-stale");
            // ProvideValue may return either a binding or a plain value. A binding is attached to
            // the text property. Anything else is turned into a string, and a null result leaves
            // the text null.
            object offlineFlag = new LocExtension("programming.library.browser.offlineFlag").ProvideValue(serviceProvider);
            if (offlineFlag is BindingBase offlineBinding)
                staleText.Bind(TextBlock.TextProperty, offlineBinding);
            else
                staleText.Text = offlineFlag?.ToString();
            offlinePanel.Children.Add(staleText);

            grid.Children.Add(offlinePanel);

            return button;
        }

        /// <summary>
        /// Makes a 16×16 stroked path from the given geometry data and binds its visibility to the
        /// named flag. Its stroke follows the Foreground of the enclosing Button, so the glyph
        /// changes colour with any style that restyles the button, such as the "active" class.
        /// </summary>
        private static Path CreateGlyph(string visibilityPath, string data)
        {
            var glyph = new Path
            {
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.5,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Data = Geometry.Parse(data)
            };
            glyph.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            glyph.Bind(Shape.StrokeProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            });
            return glyph;
        }
    }
}
