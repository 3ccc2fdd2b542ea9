using Avalonia.Controls;
using Avalonia.Input;
using Meldero.Desktop.ViewModels.Programming;
using Meldero.Engine.Leibniz;
using Avalonia.Media;
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.Views.Programming.Library;

public partial class LibraryBrowserView : UserControl
{
    private static partial class LibraryBrowserViewBuilder
    {
        /// <summary>
        /// Builds the chip for one tag item. The item's DataContext supplies IsSelected and Tag, so
        /// the chip shows only while its tag is selected, and a click sends that Tag to the toggle
        /// command.
        /// </summary>
        public static object BuildFilterChip(IServiceProvider serviceProvider)
        {
            var chip = new Button();
            chip.Classes.Add("lib-chip");
            chip.Classes.Add("on");
            chip.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            // The command lives on the list's DataContext, not on the item, so the binding climbs
            // to the nearest ItemsControl ancestor and reads ToggleTagCommand from there.
            chip.Bind(Button.CommandProperty, new Binding("DataContext.ToggleTagCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            chip.Bind(Button.CommandParameterProperty, new Binding("Tag"));

            // The localisation extension may return a binding or a plain value. A binding is
            // attached so the accessible name can follow it. Otherwise the value is set once as a
            // string, or null if it is not one.
            var clearName = new LocExtension("programming.library.browser.clearTagFilterName").ProvideValue(serviceProvider);
            if (clearName is BindingBase clearNameBinding)
                chip.Bind(AutomationProperties.NameProperty, clearNameBinding);
            else
                AutomationProperties.SetName(chip, clearName as string);

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7d
            };
            chip.Content = content;

            // Content runs icon, label, icon: an 11-unit cross comes before the text and a 9-unit
            // cross after it.
            content.Children.Add(CreateCrossIcon(11d));

            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            // For a Tag of "drums", the label reads "tag: drums".
            label.Bind(TextBlock.TextProperty, new Binding("Tag") { StringFormat = "tag: {0}" });
            content.Children.Add(label);

            content.Children.Add(CreateCrossIcon(9d));

            return chip;
        }

        /// <summary>
        /// The cross path spans points 1 to 7, and Stretch.Uniform scales it to fill a size-by-size
        /// box. Its stroke is bound to the Foreground of the nearest Button ancestor, so it follows
        /// the chip's text colour as styles change.
        /// </summary>
        private static Path CreateCrossIcon(double size)
        {
            var icon = new Path
            {
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(Shape.StrokeProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            });
            icon.StrokeThickness = 1.6;
            icon.StrokeLineCap = PenLineCap.Round;
            icon.Data = Geometry.Parse("M1,1 L7,7 M7,1 L1,7");
            return icon;
        }

        public static object BuildSpacedStack(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Setting the 7-unit spacing at Template priority means a local value set on the panel
            // later still overrides it.
            panel.SetValue(StackPanel.SpacingProperty, 7d, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// Builds a placeholder row: a border styled by lib-skel-row holding a left-aligned shimmer
        /// bar 160 units wide.
        /// </summary>
        public static object BuildSkeletonRow(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("lib-skel-row");

            var shimmer = new Border();
            row.Child = shimmer;
            shimmer.Classes.Add("lib-shimmer");
            shimmer.Width = 160d;
            shimmer.HorizontalAlignment = HorizontalAlignment.Left;

            // Relative start and end points make the gradient run horizontally across the full
            // width of the shimmer bar.
            var gradient = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1d, 0d, RelativeUnit.Relative)
            };
            gradient.GradientStops.Add(new GradientStop { Offset = 0d, Color = Color.FromUInt32(0x00FFFFFFu) });
            var accentStop = new GradientStop { Offset = 0.5 };
            // The middle stop's colour is taken from the "color.accent.fill.8" resource, looked up
            // through the shimmer, and tracks later changes to that resource.
            accentStop.Bind(GradientStop.ColorProperty, shimmer.GetResourceObservable("color.accent.fill.8"));
            gradient.GradientStops.Add(accentStop);
            gradient.GradientStops.Add(new GradientStop { Offset = 1d, Color = Color.FromUInt32(0x00FFFFFFu) });
            shimmer.Background = gradient;

            return row;
        }

        /// <summary>
        /// Returns the same kind of panel as BuildSpacedStack: a default StackPanel with 7-unit
        /// spacing at Template priority.
        /// </summary>
        public static object BuildSpacedColumn(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.SpacingProperty, 7d, BindingPriority.Template);
            return panel;
        }
    }
}
