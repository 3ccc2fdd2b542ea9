/*
 * Builds, in code, the item layouts for geometry measurement rows, saved transform cards and
 * values pushed to the tape. Each builder returns a new control tree whose text and classes bind
 * by reflection to the item that becomes its data context. Buttons reach their commands on the
 * view model of the nearest enclosing UserControl and pass the row's own item as the parameter.
 * Localised button text and tooltips come from LocExtension, and SetOrBind applies the result
 * whether it is a binding or a plain value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.School;
using Meldero.Desktop.ViewModels.School.Geometry;

namespace Meldero.Desktop.Views.School;

public sealed partial class SchoolGeometryView : UserControl
{
    /// <summary>
    /// Runs the parameterless constructor first and then sets the view model as DataContext, which
    /// is where the row buttons look up their commands.
    /// </summary>
    public SchoolGeometryView(SchoolGeometryViewModel vm) : this() => DataContext = vm;

    /// <summary>
    /// Item layouts for the geometry rows, the saved transform cards and the
    /// values pushed to the tape.
    /// </summary>
    private partial class SchoolGeometryViewBuilders
    {
        /// <summary>
        /// Lays out a fixed 26-unit-high row: label in the Auto first column, value filling the
        /// star column, and the pin button in the Auto last column.
        /// </summary>
        public static object BuildGeometryGrid(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Height = 26d,
            };

            var label = new TextBlock();
            grid.Children.Add(label);
            Grid.SetColumn(label, 0);
            label.Classes.Add("gm-k");
            label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

            var value = new TextBlock();
            grid.Children.Add(value);
            Grid.SetColumn(value, 1);
            value.Classes.Add("gm-v");
            value.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));

            var pin = new Button();
            grid.Children.Add(pin);
            Grid.SetColumn(pin, 2);
            pin.Classes.Add("gm-pin");
            // Adds the "on" style class while the row's IsPinned is true and removes it when it is
            // false.
            pin.BindClass("on", new ReflectionBinding("IsPinned"), null);
            SetOrBind(pin, ContentControl.ContentProperty,
                new LocExtension("school.geometry.pinLabel").ProvideValue(serviceProvider));
            SetOrBind(pin, ToolTip.TipProperty,
                new LocExtension("school.geometry.pinTip").ProvideValue(serviceProvider));
            pin.Bind(Button.CommandProperty, ViewModelCommand("PinMeasurementCommand"));
            // A binding with no path resolves to the row's data context itself, so
            // PinMeasurementCommand receives the whole row item.
            pin.Bind(Button.CommandParameterProperty, new ReflectionBinding());

            return grid;
        }

        /// <summary>
        /// The card is a border whose "on" class follows IsArmed, holding the name and description
        /// stacked on the left and an apply button on the right.
        /// </summary>
        public static object BuildSavedBorder(IServiceProvider serviceProvider)
        {
            var border = new Border();
            border.Classes.Add("gsaved");
            border.BindClass("on", new ReflectionBinding("IsArmed"), null);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            };
            border.Child = grid;

            var texts = new StackPanel();
            grid.Children.Add(texts);
            Grid.SetColumn(texts, 0);
            texts.Spacing = 1d;
            texts.VerticalAlignment = VerticalAlignment.Center;

            var name = new TextBlock();
            texts.Children.Add(name);
            name.Classes.Add("gsaved-nm");
            name.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

            var description = new TextBlock();
            texts.Children.Add(description);
            description.Classes.Add("gsaved-ds");
            description.Bind(TextBlock.TextProperty, new ReflectionBinding("Description"));

            var apply = new Button();
            grid.Children.Add(apply);
            Grid.SetColumn(apply, 1);
            apply.Classes.Add("gsaved-apply");
            SetOrBind(apply, ContentControl.ContentProperty,
                new LocExtension("school.geometry.apply").ProvideValue(serviceProvider));
            apply.VerticalAlignment = VerticalAlignment.Center;
            SetOrBind(apply, ToolTip.TipProperty,
                new LocExtension("school.geometry.applyTip").ProvideValue(serviceProvider));
            // Like the pin button, this command lives on the enclosing view's data context, not on
            // the card item, and receives the card item as its parameter.
            apply.Bind(Button.CommandProperty, ViewModelCommand("ArmSavedTransformCommand"));
            apply.Bind(Button.CommandParameterProperty, new ReflectionBinding());

            return border;
        }

        /// <summary>
        /// Each pushed tape item is shown directly as text, because the binding has no path and
        /// uses the item's own string form.
        /// </summary>
        public static object BuildTapePushedRow(IServiceProvider serviceProvider)
        {
            var border = new Border();
            border.Classes.Add("gtape-pushed-row");

            var text = new TextBlock();
            border.Child = text;
            text.Bind(TextBlock.TextProperty, new ReflectionBinding());

            return border;
        }

        // A command on the enclosing view's data context.
        private static ReflectionBinding ViewModelCommand(string commandName)
            => new ReflectionBinding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                },
            };

        // A localised value is either a binding or a plain value.
        private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            // A binding is attached so later changes to its value still reach the property, while
            // any other value, including null, is set once with SetValue.
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
