/*
 * Builds the visual for one row of the import conflict chooser in code. The row's data item
 * supplies Id, Name, IsSelected, MetaLine, HasAuthor, Author, IsWritable and PillText. The select
 * command is the one binding that reads from elsewhere: the data context of the surrounding
 * ItemsControl. Most of the row's look comes from styles that match the classes added here:
 * lib-conflict-opt, lib-ck and its "on" state, and lib-tagpill with its "write" and "ro" states.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Meldero.Desktop.ViewModels.Programming;

namespace Meldero.Desktop.Views.Programming.Library;

/// <summary>
/// The Library pane of the Programming workbench.
/// </summary>
public partial class LibraryBrowserView : UserControl
{
    /// <summary>
    /// Builds one option of the import conflict chooser: a check mark, the option's
    /// name, its meta line and author, and a pill telling whether it can be written.
    /// Clicking it runs the chooser's select command with the option's id.
    /// </summary>
    private static partial class LibraryBrowserViewBuilder
    {
        /// <summary>
        /// Returns a Button holding a bordered grid. The button has no background, border or
        /// padding, so the styled Border inside it draws the row.
        /// </summary>
        public static object BuildLibraryItem(IServiceProvider services)
        {
            var button = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(9),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            // The row's DataContext is the option item, not the view model. This binding therefore
            // climbs to the nearest ItemsControl ancestor and reads SelectConflictOptionCommand
            // from that ancestor's DataContext. If no such ancestor or command is found, clicking
            // does nothing.
            button.Bind(Button.CommandProperty, new Binding($"DataContext.{nameof(LibraryBrowseViewModel.SelectConflictOptionCommand)}")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            });
            // The option's Id is passed as the command parameter, so one shared command can tell
            // which row was clicked.
            button.Bind(Button.CommandParameterProperty, new Binding("Id"));
            // The button's content is a composed layout, so the option's name is bound as the
            // automation name to give assistive tools a readable label.
            button.Bind(AutomationProperties.NameProperty, new Binding("Name"));

            var option = new Border();
            option.Classes.Add("lib-conflict-opt");
            button.Content = option;

            // The columns hold the check box, the name, an empty star column and the details. The
            // star column takes the leftover width, which pushes the details to the right edge.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            };
            option.Child = grid;

            // Check box
            var check = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 11, 0),
            };
            Grid.SetColumn(check, 0);
            check.Classes.Add("lib-ck");
            // The "on" class follows IsSelected, so styles can fill the box when the option is
            // chosen. The tick below is shown or hidden by the same flag.
            check.BindClass("on", new Binding("IsSelected"), null);
            grid.Children.Add(check);

            var tick = new Avalonia.Controls.Shapes.Path
            {
                Width = 11,
                Height = 11,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.8,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Data = Geometry.Parse("M1,5.5 L4,9 L10,1.5"),
            };
            tick.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            // GetResourceObservable makes the stroke follow the current value of the resource
            // rather than copying it once.
            tick.Bind(Shape.StrokeProperty, tick.GetResourceObservable("brush.on.accent"));
            check.Child = tick;

            // Name
            var name = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(name, 1);
            name.Classes.Add("lib-conflict-name");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(name);

            // Meta line, author and access pill
            var details = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(details, 3);
            grid.Children.Add(details);

            var meta = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11,
            };
            meta.Bind(TextBlock.FontFamilyProperty, meta.GetResourceObservable("font.ui"));
            meta.Bind(TextBlock.ForegroundProperty, meta.GetResourceObservable("brush.ink.dim"));
            meta.Bind(TextBlock.TextProperty, new Binding("MetaLine"));
            details.Children.Add(meta);

            var author = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11,
            };
            // The author text is hidden when HasAuthor is false. Its text is still bound either
            // way.
            author.Bind(Visual.IsVisibleProperty, new Binding("HasAuthor"));
            author.Bind(TextBlock.FontFamilyProperty, author.GetResourceObservable("font.ui"));
            author.Bind(TextBlock.ForegroundProperty, author.GetResourceObservable("brush.ink.dim"));
            author.Bind(TextBlock.TextProperty, new Binding("Author"));
            details.Children.Add(author);

            var pill = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            pill.Classes.Add("lib-tagpill");
            // The "!" prefix negates IsWritable. While IsWritable is a boolean, exactly one of
            // "write" and "ro" is set on the pill.
            pill.BindClass("write", new Binding("IsWritable"), null);
            pill.BindClass("ro", new Binding("!IsWritable"), null);
            details.Children.Add(pill);

            var pillText = new TextBlock();
            pillText.Bind(TextBlock.TextProperty, new Binding("PillText"));
            pill.Child = pillText;

            // The button is returned as object. The caller can place it as the content built for
            // each item.
            return button;
        }
    }
}
