/*
 * Builds the programming view's visual pieces in code. The constructor loads the XAML, then
 * registers a "BlockTemplate" data template whose factory asks XamlViewBuilders for a root panel,
 * passing a RootProvider that exposes this view as the root object. The builders return panels
 * whose bindings use plain property paths (Text, IsCall, Value, IsChanged and so on), resolved
 * against the data context at runtime.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Meldero.Desktop.ViewModels;

namespace Meldero.Desktop.Views;
public partial class ProgrammingView:UserControl { public ProgrammingView(){
// Runs before the resource is added, so the template entry is set after whatever the XAML defines
// and replaces any entry under the same key.
AvaloniaXamlLoader.Load(this);
// The block template's content is built in code (XamlViewBuilders.BuildRootPanel).
var root = new RootProvider(this);
// One RootProvider is shared by every panel the template creates; both lambda arguments are
// ignored, so the block reaches the panel only through its data context.
Resources["BlockTemplate"] = new Avalonia.Controls.Templates.FuncDataTemplate<Meldero.Desktop.ViewModels.Programming.BlockNodeViewModel>(
    (_, _) => (Control)XamlViewBuilders.BuildRootPanel(root));
}

    /// <summary>Hands the view to the builders as their root object.</summary>
    private sealed class RootProvider(ProgrammingView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        /// <summary>
        /// Answers with itself for IServiceProvider, IRootObjectProvider or object, and null for
        /// any other type.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }

    private partial class XamlViewBuilders
    {
        public static object BuildNestedBlockStack(IServiceProvider serviceProvider)
        {
            return new StackPanel { Spacing = 8d };
        }

        public static object BuildLooseStack(IServiceProvider serviceProvider)
        {
            return new StackPanel { Spacing = 10d };
        }

        public static object BuildResultPanel(IServiceProvider serviceProvider)
        {
            var panel = new Panel();
            // All four lines show the same Text; only the boolean flags and style classes differ.
            // A Panel places children in the same space, so if several flags are true the lines
            // overlap.
            panel.Children.Add(CreateResultLine("pout-call", "IsCall"));
            panel.Children.Add(CreateResultLine("pout-res", "IsOutput"));
            panel.Children.Add(CreateResultLine("pout-ok", "IsOk"));
            panel.Children.Add(CreateResultLine("pout-fail", "IsFail"));
            return panel;
        }

        private static TextBlock CreateResultLine(string styleClass, string visibilityPath)
        {
            var line = new TextBlock();
            line.Classes.Add(styleClass);
            line.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            line.Bind(TextBlock.TextProperty, new Binding("Text"));
            return line;
        }

        public static object BuildWatchPanel(IServiceProvider serviceProvider)
        {
            var panel = new DockPanel { Margin = new Thickness(0d, 3d, 0d, 3d) };

            var valueBorder = new Border();
            // The value box is added before the labels, so under DockPanel's last-child fill the
            // labels take the remaining width on the left.
            DockPanel.SetDock(valueBorder, Dock.Right);
            valueBorder.Classes.Add("pwatch-vl");
            // Adds the "changed" class while IsChanged is true and removes it when false.
            valueBorder.BindClass("changed", new Binding("IsChanged"), null);
            var valueText = new TextBlock();
            valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
            valueBorder.Child = valueText;
            panel.Children.Add(valueBorder);

            var labels = new StackPanel { Orientation = Orientation.Horizontal };
            var nameText = new TextBlock();
            nameText.Classes.Add("pwatch-nm");
            nameText.Bind(TextBlock.TextProperty, new Binding("VariableName"));
            labels.Children.Add(nameText);
            var typeText = new TextBlock();
            typeText.Classes.Add("pwatch-ty");
            typeText.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
            labels.Children.Add(typeText);
            panel.Children.Add(labels);

            return panel;
        }
    }
}
