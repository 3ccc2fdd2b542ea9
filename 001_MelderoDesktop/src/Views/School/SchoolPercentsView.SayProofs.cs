/*
 * Builds the percent page's visual tree in code rather than in markup. Each row comes from
 * BuildRowsPanel through BuildRowsTemplate. A row shows its Head and lists its Rows, using the
 * "SayTpl" resource as the item template and BuildItemsPanel as the items panel. BuildRoot lays
 * out one Say from its Runs and Proof. All bindings are reflection bindings by property name, so
 * each data context must expose those names.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Meldero.Desktop.Controls.Percents;
using Meldero.Desktop.ViewModels.School.Percents;

namespace Meldero.Desktop.Views.School;

public partial class SchoolPercentsView : UserControl
{
    /// <summary>Layout builders for the page: the rows column, each row's Say
    /// list, and one Say with its fraction strip and answer chip.</summary>
    private partial class XamlBuilders
    {
        /// <summary>One Say: its readable runs, the fraction strip when the
        /// proof is a fraction, and the answer chip when it has one.</summary>
        public static Control BuildRoot(IServiceProvider services)
        {
            // The root border carries only a style class, so its look comes entirely from the page
            // styles.
            var say = new Border();
            say.Classes.Add("pct-say");

            var column = new StackPanel { Spacing = 5 };
            say.Child = column;

            var text = new TextBlock();
            column.Children.Add(text);
            text.Classes.Add("pct-tx");
            // Runs goes through the attached PercentInlines property instead of Text, and the
            // reflection binding resolves it by name against the item at runtime.
            text.Bind(PercentInlines.RunsProperty, new ReflectionBinding("Runs"));

            var fraction = new Border();
            column.Children.Add(fraction);
            fraction.Classes.Add("pct-frac");
            fraction.HorizontalAlignment = HorizontalAlignment.Left;
            // The converter receives the whole Proof object, so the strip shows only when
            // IsFractionProof accepts that proof.
            fraction.Bind(Visual.IsVisibleProperty,
                new ReflectionBinding("Proof") { Converter = PercentConverters.IsFractionProof });

            // The strip splits its width between its two children by their WeightProperty values.
            var strip = new PercentStripPanel();
            fraction.Child = strip;

            var part = new Border();
            strip.Children.Add(part);
            part.CornerRadius = new CornerRadius(4);
            part.Bind(PercentStripPanel.WeightProperty, new ReflectionBinding("Proof.FractionPct"));
            // Each of the four bindings toggles one class from FractionHue through its own
            // converter, and the null anchor leaves the binding tied to the part itself.
            part.BindClass("bg-pv0",
                new ReflectionBinding("Proof.FractionHue") { Converter = PercentConverters.Hue0 }, null);
            part.BindClass("bg-pv1",
                new ReflectionBinding("Proof.FractionHue") { Converter = PercentConverters.Hue1 }, null);
            part.BindClass("bg-pv2",
                new ReflectionBinding("Proof.FractionHue") { Converter = PercentConverters.Hue2 }, null);
            part.BindClass("bg-pv3",
                new ReflectionBinding("Proof.FractionHue") { Converter = PercentConverters.Hue3 }, null);

            var rest = new Border();
            strip.Children.Add(rest);
            // The brush has zero alpha, so only the coloured part is visible against the strip.
            rest.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            // The Complement converter sizes the rest from the same FractionPct, so the part and
            // the rest together fill the strip.
            rest.Bind(PercentStripPanel.WeightProperty,
                new ReflectionBinding("Proof.FractionPct") { Converter = PercentConverters.Complement });

            var chip = new Border();
            column.Children.Add(chip);
            chip.Classes.Add("pct-resb");
            chip.HorizontalAlignment = HorizontalAlignment.Left;
            // This visibility is bound separately from the strip's, so a Say may show the strip,
            // the chip, both or neither.
            chip.Bind(Visual.IsVisibleProperty,
                new ReflectionBinding("Proof") { Converter = PercentConverters.IsChipProof });

            var badge = new TextBlock();
            chip.Child = badge;
            badge.Bind(TextBlock.TextProperty, new ReflectionBinding("Proof.Badge"));

            return say;
        }

        /// <summary>The template for one row of the page.</summary>
        public static IDataTemplate BuildRowsTemplate(IServiceProvider services) =>
            new FuncDataTemplate<object>((_, _) => BuildRowsPanel(services));

        /// <summary>One row: its column head over the list of its Says.</summary>
        public static Control BuildRowsPanel(IServiceProvider services)
        {
            var row = new StackPanel { Spacing = 8 };

            var head = new TextBlock();
            row.Children.Add(head);
            head.Classes.Add("pct-colhead");
            head.Bind(TextBlock.TextProperty, new ReflectionBinding("Head"));

            var says = new Border();
            row.Children.Add(says);
            says.Classes.Add("pct-says");

            var items = new ItemsControl();
            says.Child = items;
            // The ItemsControl lists the row's own Rows, and each of them becomes one Say.
            items.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Rows"));
            // The resource is looked up through services when the row is built, so "SayTpl" must
            // already be reachable from that context.
            items.SetValue(ItemsControl.ItemTemplateProperty,
                new StaticResourceExtension("SayTpl").ProvideValue(services));
            // The FuncTemplate gives each ItemsControl its own new panel.
            items.ItemsPanel = new FuncTemplate<Panel?>(() => BuildItemsPanel(services));

            return row;
        }

        /// <summary>The tight stack the Says of a row sit in.</summary>
        public static StackPanel BuildItemsPanel(IServiceProvider services)
        {
            var panel = new StackPanel();
            // Template priority lets a local value still override this one-unit spacing.
            panel.SetValue(StackPanel.SpacingProperty, 1d, BindingPriority.Template);
            return panel;
        }

        /// <summary>The template for one Say.</summary>
        public static IDataTemplate BuildSayTemplate(IServiceProvider services) =>
            new FuncDataTemplate<object>((_, _) => BuildRootGrid(services) as Control);
    }
}
