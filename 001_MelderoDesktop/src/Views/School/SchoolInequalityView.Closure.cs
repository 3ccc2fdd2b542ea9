/*
 * Builds, in code, the controls a school inequality view shows for its list items: rows for
 * inequality entries, critical-point chips and variable rows. Each Build…Template method wraps a
 * row builder in a FuncDataTemplate, so the view gets a new control for every item. Each builder
 * binds item properties by name through ReflectionBinding, and the style class names it adds are
 * what styles select on. Populate either hands the view to a registered callback or runs
 * PopulateCore with a fresh root service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.Views.School;

public partial class SchoolInequalityView : UserControl
{
    /// <summary>
    /// When this callback is set, it replaces the normal population path entirely.
    /// </summary>
    private static Action<object> objectCallback;

    private static void Populate(SchoolInequalityView view)
    {
        // The early return means PopulateCore never runs for a view handled by the callback.
        if (objectCallback != null)
        {
            objectCallback(view);
            return;
        }

        // The root service provider is created with a null parent provider.
        PopulateCore(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
    }

    private partial class XamlClosure_54
    {
        public static object BuildInequalityTemplate(IServiceProvider serviceProvider)
        {
            // The predicate `_ => true` makes this template accept any item. The build function
            // ignores its item and namescope arguments and reuses the captured serviceProvider for
            // every row.
            return new FuncDataTemplate(_ => true, (_, _) => (Control)BuildInequalityRow2(serviceProvider));
        }

        public static object BuildInequalityRow2(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("iq-trip-row");
            // BindClass adds "def" while the item's IsDefault is true and removes it otherwise, so
            // styles can mark the default row.
            row.BindClass("def", new ReflectionBinding("IsDefault"), null);
            row.Margin = new Thickness(0, 0, 0, 1);

            var grid = new Grid();
            row.Child = grid;
            // The fixed 124-pixel first column keeps names aligned across rows. The star column
            // gives the value the remaining width, and the auto column fits the default tag.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(124, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            };

            var labels = new StackPanel();
            // No column is set on labels, so it stays in column 0.
            grid.Children.Add(labels);
            labels.VerticalAlignment = VerticalAlignment.Center;

            var name = new TextBlock();
            labels.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            name.Classes.Add("iq-trip-name");

            var caption = new TextBlock();
            labels.Children.Add(caption);
            caption.Bind(TextBlock.TextProperty, new ReflectionBinding("Caption"));
            caption.Classes.Add("iq-trip-cap");

            var value = new TextBlock();
            grid.Children.Add(value);
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
            value.Classes.Add("iq-trip-val");
            value.VerticalAlignment = VerticalAlignment.Center;
            value.Margin = new Thickness(14, 0, 0, 0);
            // Wrapping lets a long value make the row taller rather than overflow the star column.
            value.TextWrapping = TextWrapping.Wrap;

            var defaultTag = new Border();
            grid.Children.Add(defaultTag);
            Grid.SetColumn(defaultTag, 2);
            defaultTag.Classes.Add("iq-deftag");
            defaultTag.VerticalAlignment = VerticalAlignment.Center;
            // The tag shows only for the default item, driven by the same IsDefault property as
            // the "def" class.
            defaultTag.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDefault"));

            var defaultTagText = new TextBlock();
            defaultTag.Child = defaultTagText;
            // The localisation lookup may return either a binding or a plain value, and ApplyText
            // handles both.
            ApplyText(defaultTagText, new LocExtension("school.inequality.notation.defaultTag").ProvideValue(serviceProvider));

            return row;
        }

        public static object BuildCriticalChipTemplate(IServiceProvider serviceProvider)
        {
            return new FuncDataTemplate(_ => true, (_, _) => (Control)BuildCriticalChip(serviceProvider));
        }

        public static object BuildCriticalChip(IServiceProvider serviceProvider)
        {
            var chip = new Border();
            chip.Classes.Add("iq-critchip");
            // The "pole" class follows the item's Pole property, so pole chips can be styled
            // differently.
            chip.BindClass("pole", new ReflectionBinding("Pole"), null);
            // The 7-pixel right margin spaces chips laid out side by side.
            chip.Margin = new Thickness(0, 0, 7, 0);

            var label = new TextBlock();
            chip.Child = label;
            label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

            return chip;
        }

        public static object BuildVariableTemplate(IServiceProvider serviceProvider)
        {
            return new FuncDataTemplate(_ => true, (_, _) => (Control)BuildVariableRow(serviceProvider));
        }

        public static object BuildVariableRow(IServiceProvider serviceProvider)
        {
            var grid = new Grid();
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            };
            grid.Margin = new Thickness(0, 5, 0, 5);

            var name = new TextBlock();
            grid.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
            // The font and brush come from resource observables, so they update if those resources
            // change while the control is shown.
            name.Bind(TextBlock.FontFamilyProperty, name.GetResourceObservable("font.display"));
            name.FontSize = 14;
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("brush.ink"));

            var value = new TextBlock();
            grid.Children.Add(value);
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
            value.Classes.Add("eq-var-val");
            // The "accent" and "neg" classes track the Accent and Negative properties
            // independently, so both can be on at once.
            value.BindClass("accent", new ReflectionBinding("Accent"), null);
            value.BindClass("neg", new ReflectionBinding("Negative"), null);

            return grid;
        }

        public static object BuildTemplateRoot(IServiceProvider serviceProvider)
        {
            // This template delegates row construction to TemplateBuilders.BuildLabelValueGrid.
            return new FuncDataTemplate(_ => true, (_, _) => (Control)TemplateBuilders.BuildLabelValueGrid(serviceProvider));
        }

        private static void ApplyText(TextBlock textBlock, object value)
        {
            // A binding is attached so the text follows it. Any other value is converted once with
            // ToString, and null leaves the text null.
            if (value is BindingBase binding)
                textBlock.Bind(TextBlock.TextProperty, binding);
            else
                textBlock.Text = value?.ToString();
        }
    }
}
