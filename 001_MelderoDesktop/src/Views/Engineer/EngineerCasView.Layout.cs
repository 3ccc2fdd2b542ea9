/*
 * Builds the notebook's view tree in code, with MenuItemBuilders filling the item templates for
 * files, palette sections, parameter choices, recoveries and cells. Controls bind by property path
 * to the data context, an EngineerCasViewModel, and buttons reach its commands by name. The
 * builders receive a RootProvider standing for the view. The pointer handlers turn a press or a
 * double tap on a cell into activation or editing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Engineer;

namespace Meldero.Desktop.Views.Engineer;

/// <summary>
/// The notebook's main layout around the cell, palette and pop builders: the file bar, the
/// palette column, the cells, the parameter pop and the input line.
/// </summary>
public partial class EngineerCasView
{
    /// <summary>
    /// Children are added in docking order: each docked child takes its edge from the space the
    /// earlier ones left. So the pop sits above the input bar and the recoveries sit under the file
    /// bar, while the cells, added last and undocked, fill the rest. CopyText is set again on each
    /// data context change; it writes to the hosting top level's clipboard, or does nothing when
    /// there is none.
    /// </summary>
    private void InitializeComponent()
    {
        var sp = new RootProvider(this);
        AddStyles();
        var root = new DockPanel();
        root.Bind(Panel.BackgroundProperty, root.GetResourceObservable("brush.surface"));
        Content = root;

        // File bar: title, file, open, save and the notebooks of this session.
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(24, 14, 24, 10) };
        DockPanel.SetDock(bar, Dock.Top);
        bar.Children.Add(new TextBlock { Text = Loc.Get("engineer.cas.title"), FontSize = 15, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
        var file = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        file.Bind(TextBlock.TextProperty, new Binding("FilePath"));
        bar.Children.Add(file);
        bar.Children.Add(CommandButton("engineer.cas.open", "OpenCommand"));
        bar.Children.Add(CommandButton("engineer.cas.save", "SaveCommand"));
        var files = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }),
            ItemTemplate = new FuncDataTemplate<CasNotebookFileItemViewModel>((_, _) => (Control)MenuItemBuilders.BuildMenuItem(sp)),
        };
        files.Bind(ItemsControl.ItemsSourceProperty, new Binding("Files"));
        bar.Children.Add(files);
        root.Children.Add(bar);

        // The palette column.
        var palette = new ItemsControl
        {
            Width = 250,
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)MenuItemBuilders.BuildVerticalStack(sp)),
            ItemTemplate = new FuncDataTemplate<CasPaletteSectionViewModel>((_, _) => (Control)MenuItemBuilders.BuildPaletteSection(sp)),
        };
        palette.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sections"));
        var paletteScroll = new ScrollViewer { Content = palette, Margin = new Thickness(24, 0, 16, 16) };
        DockPanel.SetDock(paletteScroll, Dock.Left);
        root.Children.Add(paletteScroll);

        // The input line: a new cell's expression, or an edited cell's.
        var inputBar = new DockPanel { Margin = new Thickness(0, 8, 24, 16) };
        DockPanel.SetDock(inputBar, Dock.Bottom);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        DockPanel.SetDock(status, Dock.Bottom);
        inputBar.Children.Add(status);
        var runEdit = CommandButton("engineer.cas.runEdit", "CommitEditCommand");
        runEdit.Bind(IsVisibleProperty, new Binding("IsEditing"));
        DockPanel.SetDock(runEdit, Dock.Right);
        inputBar.Children.Add(runEdit);
        var input = new TextBox { FontSize = 16, Watermark = Loc.Get("engineer.cas.inputPlaceholder") };
        input.Bind(TextBox.TextProperty, new Binding("InputText") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is EngineerCasViewModel vm)
                vm.CommitEditCommand.Execute(null);
        };
        inputBar.Children.Add(input);
        root.Children.Add(inputBar);

        // The parameter pop: the chip's value, or its choices.
        var pop = new Border { Padding = new Thickness(12), Margin = new Thickness(0, 8, 24, 0), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        pop.Bind(Border.BackgroundProperty, pop.GetResourceObservable("brush.paper"));
        pop.Bind(Border.BorderBrushProperty, pop.GetResourceObservable("brush.line"));
        pop.Bind(IsVisibleProperty, new Binding("IsParameterOpen"));
        DockPanel.SetDock(pop, Dock.Bottom);
        var popBody = new StackPanel { Spacing = 8 };
        var popRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var popKey = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
        popKey.Bind(TextBlock.TextProperty, new Binding("ParameterChip.Key"));
        popRow.Children.Add(popKey);
        var popText = new TextBox { MinWidth = 160 };
        popText.Bind(TextBox.TextProperty, new Binding("ParameterText") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        popText.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is EngineerCasViewModel vm)
                vm.ApplyParameterCommand.Execute(null);
        };
        popRow.Children.Add(popText);
        popRow.Children.Add(CommandButton("engineer.cas.apply", "ApplyParameterCommand"));
        popRow.Children.Add(CommandButton("engineer.cas.close", "CloseParameterCommand"));
        popBody.Children.Add(popRow);
        var choices = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }),
            ItemTemplate = new FuncDataTemplate<CasPopItemViewModel>((_, _) => (Control)MenuItemBuilders.BuildPopItemButton(sp)),
        };
        choices.Bind(ItemsControl.ItemsSourceProperty, new Binding("PopItems"));
        popBody.Children.Add(choices);
        pop.Child = popBody;
        root.Children.Add(pop);

        // Unsaved notebooks of earlier sessions, to recover or discard.
        var recoveries = new ItemsControl
        {
            Margin = new Thickness(0, 0, 24, 0),
            ItemTemplate = new FuncDataTemplate<CasRecoveryItemViewModel>((_, _) => (Control)MenuItemBuilders.BuildRecoveryCard(sp)),
        };
        recoveries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Recoveries"));
        DockPanel.SetDock(recoveries, Dock.Top);
        root.Children.Add(recoveries);

        // The cells.
        var cells = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 14 }),
            ItemTemplate = new FuncDataTemplate<CasCellViewModel>((_, _) => (Control)MenuItemBuilders.BuildViewTree(sp)),
        };
        cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
        root.Children.Add(new ScrollViewer { Content = cells, Margin = new Thickness(0, 0, 24, 0) });

        DataContextChanged += (_, _) =>
        {
            if (DataContext is EngineerCasViewModel vm)
                vm.CopyText = text => TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;
        };
    }

    /// <summary>The few looks the builders' classes need: cell cards, tool icons, chips (a rejected one in red).</summary>
    private void AddStyles()
    {
        Style Of(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
        {
            var style = new Style(selector);
            foreach (var (property, value) in setters)
                style.Setters.Add(new Setter(property, value));
            return style;
        }

        Styles.Add(Of(x => x.OfType<Border>().Class("ecell"),
            (Border.PaddingProperty, new Thickness(16, 12)), (Border.CornerRadiusProperty, new CornerRadius(12)),
            (Border.BorderThicknessProperty, new Thickness(1)), (Border.BackgroundProperty, new DynamicResourceExtension("brush.paper")),
            (Border.BorderBrushProperty, new DynamicResourceExtension("brush.line"))));
        // Added after the plain ecell style, so an active cell's accent border replaces the line
        // brush.
        Styles.Add(Of(x => x.OfType<Border>().Class("ecell").Class("on"), (Border.BorderBrushProperty, new DynamicResourceExtension("brush.accent"))));
        Styles.Add(Of(x => x.OfType<Button>().Class("eca-tool").Descendant().OfType<Path>(),
            (Shape.StrokeProperty, new DynamicResourceExtension("brush.ink")), (Shape.StrokeThicknessProperty, 1.6)));
        Styles.Add(Of(x => x.OfType<Button>().Class("eca-tool"), (Button.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(Of(x => x.OfType<Button>().Class("eca-p").Class("err"),
            (Button.BorderBrushProperty, new DynamicResourceExtension("brush.semantic.negative")), (Button.BorderThicknessProperty, new Thickness(2))));
        Styles.Add(Of(x => x.OfType<TextBlock>().Class("epal-tag"), (TextBlock.MarginProperty, new Thickness(8, 0, 0, 0))));
        Styles.Add(Of(x => x.OfType<TextBlock>().Class("eca-approx"), (TextBlock.MarginProperty, new Thickness(30, 0, 0, 0))));
    }

    /// <summary>
    /// The label is localised from key, and Command binds by path, so command names a view model
    /// property.
    /// </summary>
    private static Button CommandButton(string key, string command)
    {
        var button = new Button { Content = Loc.Get(key), VerticalAlignment = VerticalAlignment.Center };
        button.Bind(Button.CommandProperty, new Binding(command));
        return button;
    }

    /// <summary>A press on a cell makes it the active one.</summary>
    private void OnCellPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: CasCellViewModel cell } && DataContext is EngineerCasViewModel vm)
            vm.Activate(cell);
    }

    /// <summary>A double tap on a cell's formula opens it for editing.</summary>
    private void OnCellInputDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control { DataContext: CasCellViewModel cell } && DataContext is EngineerCasViewModel vm)
            vm.StartEditCommand.Execute(cell);
    }

    /// <summary>What the builders ask of the XAML service context: the view as the root object.</summary>
    private sealed class RootProvider(EngineerCasView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        /// <summary>
        /// Answers with itself for any type it implements, such as IRootObjectProvider, and with
        /// null for every other type.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
