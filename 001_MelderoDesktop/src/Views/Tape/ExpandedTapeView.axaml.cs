using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Tape;
using Path = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.Tape;

public partial class ExpandedTapeView : UserControl
{
    private const string SearchIconData = "M7.5,3 A4.5,4.5 0 1 0 7.5,12 A4.5,4.5 0 1 0 7.5,3 M11,11 L15,15";
    private const string ExportIconData = "M8.5,2 L8.5,11 M5,8 L8.5,11.5 L12,8 M2.5,14.5 L14.5,14.5";
    private const string PrintIconData = "M5,6 L5,2 L12,2 L12,6 M3,6 L14,6 L14,11 L12,11 M5,11 L3,11 L3,6 M5,9 L12,9 L12,15 L5,15 Z";

    private static void BuildLayout(IServiceProvider services, ExpandedTapeView view)
    {
        // One scope is shared by the whole header so that the PART_ names registered while
        // building it can be looked up from the view.
        var nameScope = new NameScope();

        var root = new DockPanel();
        root.Bind(Panel.BackgroundProperty, root.GetResourceObservable("brush.surface"));
        view.Content = root;

        root.Children.Add(BuildHeaderBar(services, view, nameScope));
        root.Children.Add(BuildStatsFooter(services));
        root.Children.Add(BuildKeyFooter(services));
        // Children are added in this order because a DockPanel docks them in sequence and the last
        // child fills what is left; the tape body must stay last or it would not take the
        // remaining space.
        root.Children.Add(BuildTapeBody(services));

        // The name scope is attached only after every PART_ control has been registered, and
        // Complete then seals it so no further names can be added.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    private static Border BuildHeaderBar(IServiceProvider services, ExpandedTapeView view, NameScope nameScope)
    {
        var bar = new Border();
        DockPanel.SetDock(bar, Dock.Top);
        bar.Classes.Add("xtape-bar");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto,Auto,Auto")
        };
        bar.Child = grid;

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 0);
        title.Classes.Add("xtape-title");
        Localize(services, title, TextBlock.TextProperty, "tape.expanded.title");
        grid.Children.Add(title);

        var countText = new TextBlock();
        countText.Bind(TextBlock.TextProperty, new Binding("RecordCountText"));
        var count = new Border { Margin = new Thickness(10, 0, 0, 0), Child = countText };
        Grid.SetColumn(count, 1);
        count.Classes.Add("xtape-count");
        grid.Children.Add(count);

        var search = new TextBox
        {
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(search, 3);
        search.Classes.Add("xtape-search");
        search.Bind(Visual.IsVisibleProperty, new Binding("IsSearchVisibleInHeader"));
        search.Bind(TextBox.TextProperty, new Binding("SearchText") { Mode = BindingMode.TwoWay });
        Localize(services, search, TextBox.PlaceholderTextProperty, "tape.expanded.search");
        Localize(services, search, AutomationProperties.NameProperty, "tape.expanded.search");
        grid.Children.Add(search);

        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(tools, 4);
        grid.Children.Add(tools);

        var searchButton = CreateToolButton(SearchIconData, false);
        searchButton.Bind(Button.CommandProperty, new Binding("ToggleSearchCommand"));
        Localize(services, searchButton, ToolTip.TipProperty, "tape.expanded.search");
        Localize(services, searchButton, AutomationProperties.NameProperty, "tape.expanded.search");
        tools.Children.Add(searchButton);

        var exportButton = CreateToolButton(ExportIconData, true);
        exportButton.Name = "PART_ExportButton";
        nameScope.Register("PART_ExportButton", exportButton);
        Localize(services, exportButton, ToolTip.TipProperty, "tape.expanded.exportTape");
        Localize(services, exportButton, AutomationProperties.NameProperty, "tape.expanded.exportTape");

        var copyItem = new MenuItem();
        Localize(services, copyItem, MenuItem.HeaderProperty, "tape.expanded.copyAsText");
        // Direct and Bubble are both listed so the handler runs whether Click is raised on the
        // item itself or bubbles up from inside it.
        copyItem.AddHandler(MenuItem.ClickEvent, view.OnCopyAsTextClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var saveItem = new MenuItem();
        Localize(services, saveItem, MenuItem.HeaderProperty, "tape.expanded.saveAsText");
        saveItem.AddHandler(MenuItem.ClickEvent, view.OnSaveAsTextClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var exportMenu = new MenuFlyout { Placement = PlacementMode.Bottom };
        exportMenu.Items.Add(copyItem);
        exportMenu.Items.Add(saveItem);
        exportButton.Flyout = exportMenu;
        tools.Children.Add(exportButton);

        var printButton = CreateToolButton(PrintIconData, true);
        printButton.Bind(Button.CommandProperty, new Binding("PrintTapeCommand"));
        Localize(services, printButton, ToolTip.TipProperty, "tape.expanded.printTapeTip");
        Localize(services, printButton, AutomationProperties.NameProperty, "tape.expanded.printTape");
        tools.Children.Add(printButton);

        var chipText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        chipText.Bind(TextBlock.TextProperty, new Binding("CurrencyChipText"));

        var currencyChip = new Button
        {
            Margin = new Thickness(8, 0, 0, 0),
            Name = "PART_CurrencyChip",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(currencyChip, 5);
        currencyChip.Classes.Add("ccy-btn");
        // The chip gains the "active" class while ShowCurrencyConversion is true; because its
        // visibility is bound to the same value, the class is only ever seen while the chip is
        // shown.
        currencyChip.BindClass("active", new Binding("ShowCurrencyConversion"), null!);
        nameScope.Register("PART_CurrencyChip", currencyChip);
        currencyChip.Bind(Visual.IsVisibleProperty, new Binding("ShowCurrencyConversion"));
        Localize(services, currencyChip, ToolTip.TipProperty, "tape.expanded.currencyConversion");
        Localize(services, currencyChip, AutomationProperties.NameProperty, "tape.expanded.currencyConversion");

        // The flyout content is an empty host registered by name, so the popover's real content
        // can be placed into it later through the name scope.
        var popoverHost = new ContentControl { Name = "PART_CurrencyPopoverHost" };
        nameScope.Register("PART_CurrencyPopoverHost", popoverHost);
        currencyChip.Flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            Content = popoverHost
        };
        currencyChip.Content = chipText;
        grid.Children.Add(currencyChip);

        var printMode = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(printMode, 6);

        var separator = new Rectangle();
        separator.Classes.Add("xbar-sep");
        printMode.Children.Add(separator);

        var printModeLabel = new TextBlock();
        printModeLabel.Classes.Add("xswitch-label");
        Localize(services, printModeLabel, TextBlock.TextProperty, "tape.expanded.printModeLabel");
        printMode.Children.Add(printModeLabel);

        // Both contents are null, so the switch shows no On/Off text and the label beside it
        // carries the meaning.
        var printModeSwitch = new ToggleSwitch { OnContent = null, OffContent = null };
        printModeSwitch.Classes.Add("pill-switch");
        printModeSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("IsPrintPreview") { Mode = BindingMode.TwoWay });
        Localize(services, printModeSwitch, AutomationProperties.NameProperty, "tape.expanded.printModeLabel");
        printMode.Children.Add(printModeSwitch);

        grid.Children.Add(printMode);

        return bar;
    }

    private static Border BuildStatsFooter(IServiceProvider services)
    {
        var footer = new Border();
        DockPanel.SetDock(footer, Dock.Bottom);
        footer.Classes.Add("xtape-foot");
        // The stats footer and the key footer share the IsExpandedTape flag with opposite senses,
        // so exactly one of the two footers is visible at any time.
        footer.Bind(Visual.IsVisibleProperty, new Binding("IsExpandedTape") { Converter = BoolConverters.Not });

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        footer.Child = grid;

        var items = CreateStat(services, 2, "xstat-lbl", "tape.expanded.itemsLabel", "xstat-num", "ItemsText");
        Grid.SetColumn(items, 0);
        grid.Children.Add(items);

        var average = CreateStat(services, 2, "xstat-lbl", "tape.expanded.averageLabel", "xstat-num", "AverageValueText");
        Grid.SetColumn(average, 1);
        average.Margin = new Thickness(22, 0, 0, 0);
        grid.Children.Add(average);

        var grandTotal = CreateStat(services, 3, "xgt-lbl", "tape.expanded.grandTotalLabel", "xgt-num", "FooterText");
        Grid.SetColumn(grandTotal, 3);
        grid.Children.Add(grandTotal);

        return footer;
    }

    private static Border BuildKeyFooter(IServiceProvider services)
    {
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(22, 12, 22, 12)
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        footer.Bind(Border.BackgroundProperty, footer.GetResourceObservable("brush.surface"));
        footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable("brush.line"));
        // This footer is shown only in print preview, together with the paper roll.
        footer.Bind(Visual.IsVisibleProperty, new Binding("IsExpandedTape"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
        footer.Child = grid;

        var subtotalText = CreateKeyText();
        Localize(services, subtotalText, TextBlock.TextProperty, "tape.expanded.subtotal");
        grid.Children.Add(CreateKey(0, new Thickness(0, 0, 4, 0), subtotalText));

        var taxText = CreateKeyText();
        Localize(services, taxText, TextBlock.TextProperty, "tape.expanded.tax");
        grid.Children.Add(CreateKey(1, new Thickness(4, 0, 4, 0), taxText));

        var countText = CreateKeyText();
        // The count key shows a literal "#" that is the same in every language, so it is not
        // localised.
        countText.Text = "#";
        grid.Children.Add(CreateKey(2, new Thickness(4, 0, 4, 0), countText));

        var grandTotalText = CreateKeyText();
        Localize(services, grandTotalText, TextBlock.TextProperty, "tape.expanded.grandTotalMark");
        var grandTotalKey = CreateKey(3, new Thickness(4, 0, 0, 0), grandTotalText);
        grandTotalKey.Classes.Add("xpk-accent");
        grid.Children.Add(grandTotalKey);

        return footer;
    }

    private static Panel BuildTapeBody(IServiceProvider services)
    {
        var body = new Panel();

        var paperScroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // The paper scroller and the entry list below are bound to IsExpandedTape with opposite
        // senses, so the body shows one view at a time even though both sit in the same Panel.
        paperScroller.Bind(Visual.IsVisibleProperty, new Binding("IsExpandedTape"));
        paperScroller.Bind(TemplatedControl.BackgroundProperty, paperScroller.GetResourceObservable("brush.paper"));

        var paper = new Border
        {
            Margin = new Thickness(0, 22, 0, 22),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        paper.Classes.Add("proll-paper");
        paperScroller.Content = paper;

        var roll = new StackPanel();
        paper.Child = roll;

        var topTear = new Rectangle();
        topTear.Classes.Add("proll-tear");
        topTear.Classes.Add("top");
        roll.Children.Add(topTear);

        var heading = new StackPanel();
        var date = new TextBlock();
        date.Classes.Add("proll-date");
        date.Bind(TextBlock.TextProperty, new Binding("TodayText"));
        heading.Children.Add(date);
        heading.Children.Add(CreateDash());
        roll.Children.Add(heading);

        var rollLines = new ItemsControl
        {
            Margin = new Thickness(0, 4, 0, 0),
            ItemTemplate = new FuncDataTemplate<TapeRollLineViewModel>((_, _) => BuildRollLineTemplate(services))
        };
        rollLines.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleRolls"));
        roll.Children.Add(rollLines);

        var conversion = new StackPanel();
        conversion.Classes.Add("proll-conv");
        conversion.Bind(Visual.IsVisibleProperty, new Binding("ShowCurrencyConversion"));
        conversion.Children.Add(CreateDash());

        var conversionHeader = new TextBlock();
        conversionHeader.Classes.Add("ch");
        conversionHeader.Bind(TextBlock.TextProperty, new Binding("ConversionHeaderText"));
        conversion.Children.Add(conversionHeader);

        var conversionLines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TapeConversionRowViewModel>((_, _) => BuildConversionRowTemplate(services))
        };
        conversionLines.Bind(ItemsControl.ItemsSourceProperty, new Binding("ConversionLines"));
        conversion.Children.Add(conversionLines);
        roll.Children.Add(conversion);

        // The negative side margins let the bottom tear reach 26 units past the roll on each side,
        // out to the edges of the paper.
        var bottomTear = new Rectangle { Margin = new Thickness(-26, 10, -26, 0) };
        bottomTear.Classes.Add("proll-tear");
        roll.Children.Add(bottomTear);

        body.Children.Add(paperScroller);

        var lines = new ListBox
        {
            SelectionMode = SelectionMode.Single,
            ItemsPanel = new FuncTemplate<Panel>(() => BuildTapeItemsPanel(services)),
            ItemTemplate = new FuncDataTemplate<ExpandedTapeRowViewModel>((_, _) => BuildTapeRowTemplate(services))
        };
        lines.Classes.Add("xtape-list");
        // The list is visible only when IsExpandedTape is false, which is the selectable entry
        // view.
        lines.Bind(Visual.IsVisibleProperty, new Binding("IsExpandedTape") { Converter = BoolConverters.Not });
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        // Horizontal scrolling is disabled so that rows are laid out to the list's width and do
        // not grow sideways.
        ScrollViewer.SetHorizontalScrollBarVisibility(lines, ScrollBarVisibility.Disabled);
        body.Children.Add(lines);

        return body;
    }

    private static Button CreateToolButton(string iconData, bool roundJoin)
    {
        var icon = new Path
        {
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse(iconData)
        };
        // The export and print icons have corners where lines meet, so they get rounded joins; the
        // search icon passes false.
        if (roundJoin)
            icon.StrokeJoin = PenLineJoin.Round;
        // The stroke follows the enclosing Button's Foreground, so the icon takes on whatever
        // colour the button's styles and states give it.
        icon.Bind(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
        });

        // The canvas is fixed at 17×17, which holds the icon paths whose coordinates stay at 15 or
        // less; a Path drawn inside a Canvas is not scaled to fit.
        var canvas = new Canvas { Width = 17, Height = 17 };
        canvas.Children.Add(icon);

        var button = new Button { Width = 32, Height = 32, Content = canvas };
        button.Classes.Add("tool");
        return button;
    }

    /// <summary>
    /// The spacing sets the gap between label and value; the grand total passes 3 and the other
    /// stats pass 2.
    /// </summary>
    private static StackPanel CreateStat(IServiceProvider services, double spacing, string labelClass, string labelKey, string valueClass, string valuePath)
    {
        var stat = new StackPanel { Spacing = spacing };

        var label = new TextBlock();
        label.Classes.Add(labelClass);
        Localize(services, label, TextBlock.TextProperty, labelKey);
        stat.Children.Add(label);

        var value = new TextBlock();
        value.Classes.Add(valueClass);
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        stat.Children.Add(value);

        return stat;
    }

    private static TextBlock CreateKeyText()
    {
        return new TextBlock { TextAlignment = TextAlignment.Center };
    }

    private static Button CreateKey(int column, Thickness margin, TextBlock text)
    {
        var key = new Button
        {
            Margin = margin,
            IsHitTestVisible = false,
            Content = text
        };
        Grid.SetColumn(key, column);
        key.Classes.Add("xpk");
        return key;
    }

    private static Rectangle CreateDash()
    {
        var dash = new Rectangle();
        dash.Classes.Add("proll-dash");
        return dash;
    }

    private static void Localize(IServiceProvider services, AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // LocExtension may hand back either a binding that updates when the language changes or a
        // plain value; both cases are handled below.
        var value = new LocExtension(key).ProvideValue(services);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
