/*
 * Builds spreadsheet-view controls in code, each from an IServiceProvider, and binds their
 * content, visibility and style classes to data-context properties by name with reflection
 * bindings. The chart chip and helper row get the root SchoolSpreadsheetView from the provider's
 * root object and route their pointer presses to that view's handlers, using Tag to carry the
 * item's identifying value. Appearance comes from style classes such as "on" and "disabled", which
 * toggle with the bound state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Meldero.Desktop.ViewModels.School.Spreadsheet;
using Path = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.School;

public partial class SchoolSpreadsheetView : UserControl
{
    private partial class ConditionalFormatRuleTemplate
    {
        public static object BuildWrapPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Template priority lets a local value override this orientation, while a style setter
            // cannot.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// Tag holds the bound Type, so OnChartChipPressed can tell from the sender which chip was
        /// pressed.
        /// </summary>
        public static object BuildChartChip(IServiceProvider serviceProvider)
        {
            var view = GetRootView(serviceProvider);

            var chip = new Border();
            chip.Bind(Control.TagProperty, new ReflectionBinding("Type"));
            chip.Name = "ChartChip";
            // Registration is skipped when the provider has no name scope; the chip still carries
            // its Name.
            GetNameScope(serviceProvider)?.Register("ChartChip", chip);
            chip.Classes.Add("sh-ctype");
            chip.BindClass("on", new ReflectionBinding("IsSelected"), null);
            // The "!" path negates IsEnabled, so "disabled" is applied exactly when IsEnabled is
            // false.
            chip.BindClass("disabled", new ReflectionBinding("!IsEnabled"), null);
            chip.PointerPressed += view.OnChartChipPressed;

            var icon = new Path();
            icon.Classes.Add("sh-ctype-ic");
            // The icon geometry is derived from the same Type as Tag, via ChartChipIconConverter.
            icon.Bind(Path.DataProperty, new ReflectionBinding("Type")
            {
                Converter = ChartChipIconConverter.Instance
            });

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

            chip.Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { icon, label }
            };

            return chip;
        }

        /// <summary>
        /// Tag is bound to Name, which OnHelperRowPressed can read from the sender to identify the
        /// row.
        /// </summary>
        public static object BuildHelperRow(IServiceProvider serviceProvider)
        {
            var view = GetRootView(serviceProvider);

            var row = new Border();
            row.Classes.Add("fh-row");
            row.BindClass("on", new ReflectionBinding("IsSelected"), null);
            row.Cursor = new Cursor(StandardCursorType.Hand);
            row.Bind(Control.TagProperty, new ReflectionBinding("Name"));
            row.PointerPressed += view.OnHelperRowPressed;

            var name = new TextBlock();
            Grid.SetColumn(name, 0);
            name.Classes.Add("fh-name");
            name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));

            var hint = new TextBlock();
            Grid.SetColumn(hint, 1);
            hint.Classes.Add("fh-hint");
            hint.Bind(TextBlock.TextProperty, new ReflectionBinding("Hint"));

            row.Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { name, hint }
            };

            return row;
        }

        public static object BuildSpacingPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// The two boxes are independent: both show when IsPrecedent and IsDependent are true, and
        /// neither shows when both are false.
        /// </summary>
        public static object BuildDependencyPanel(IServiceProvider serviceProvider)
        {
            var precedentBox = new Border();
            precedentBox.Classes.Add("dep-box");
            precedentBox.Classes.Add("dep-box-pre");
            precedentBox.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsPrecedent"));

            var dependentBox = new Border();
            dependentBox.Classes.Add("dep-box");
            dependentBox.Classes.Add("dep-box-dep");
            dependentBox.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsDependent"));

            var label = new TextBlock();
            label.Classes.Add("dep-l");
            label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));

            var scope = new TextBlock();
            scope.Classes.Add("dep-s");
            scope.Bind(TextBlock.TextProperty, new ReflectionBinding("Scope"));

            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    precedentBox,
                    dependentBox,
                    new StackPanel { Children = { label, scope } }
                }
            };
        }

        private static SchoolSpreadsheetView GetRootView(IServiceProvider serviceProvider)
        {
            // A missing root provider surfaces as a NullReferenceException here, and a root of
            // another type makes the cast throw InvalidCastException.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            return (SchoolSpreadsheetView)rootProvider.RootObject;
        }

        private static INameScope? GetNameScope(IServiceProvider serviceProvider)
        {
            // Returns null when no name scope is available, which callers handle with "?.".
            return serviceProvider.GetService(typeof(INameScope)) as INameScope;
        }
    }
}
