/*
 * Builds the expanded tape's whole visual tree in code at construction and wires it to the
 * DataContext, an ExpandedTapeViewModel, almost entirely through path bindings and localisation
 * keys. A DockPanel holds a header bar, two footers that the IsExpandedTape flag shows one at a
 * time, and a body. The body likewise switches between a paper-roll rendering and a selectable,
 * virtualised list of tape rows. Named parts go into one NameScope, which the constructor queries
 * afterwards to fill the currency popover host. The handlers at the end turn header-menu clicks
 * and row taps, clicks and keys into calls on the view model or on the top-level window's
 * clipboard and storage services.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Tape;
using Path = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.Tape;

public partial class ExpandedTapeView : UserControl
{
    /// <summary>
    /// Icon geometries in path mini-language, parsed by Geometry.Parse in CreateToolButton and
    /// stroked on a 17-unit square canvas; every coordinate here falls inside that square.
    /// </summary>
    private const string SearchIconData = "M7.5,3 A4.5,4.5 0 1 0 7.5,12 A4.5,4.5 0 1 0 7.5,3 M11,11 L15,15";
    private const string ExportIconData = "M8.5,2 L8.5,11 M5,8 L8.5,11.5 L12,8 M2.5,14.5 L14.5,14.5";
    private const string PrintIconData = "M5,6 L5,2 L12,2 L12,6 M3,6 L14,6 L14,11 L12,11 M5,11 L3,11 L3,6 M5,9 L12,9 L12,15 L5,15 Z";

    /// <summary>
    /// The Children.Add order matters to the DockPanel: the header docks top, both footers dock
    /// bottom, and the body goes last with no Dock so it takes the remaining space.
    /// </summary>
    private static void BuildLayout(IServiceProvider services, ExpandedTapeView view)
    {
        var nameScope = new NameScope();

        var root = new DockPanel();
        // Binding through GetResourceObservable, rather than reading the brush once, lets the
        // background follow the resource and resolve once the panel sits in the view's tree.
        root.Bind(Panel.BackgroundProperty, root.GetResourceObservable("brush.surface"));
        view.Content = root;

        root.Children.Add(BuildHeaderBar(services, view, nameScope));
        root.Children.Add(BuildStatsFooter(services));
        root.Children.Add(BuildKeyFooter(services));
        root.Children.Add(BuildTapeBody(services));

        // The scope is attached only after every part is registered, so names like
        // PART_ExportButton become findable from the view; the constructor depends on this to
        // locate PART_CurrencyPopoverHost.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    private static Border BuildHeaderBar(IServiceProvider services, ExpandedTapeView view, NameScope nameScope)
    {
        var bar = new Border();
        DockPanel.SetDock(bar, Dock.Top);
        bar.Classes.Add("xtape-bar");

        // Columns hold title, count, a star spacer, search box, tool buttons, currency chip and
        // print-mode switch; the star column stays empty, so everything after it is pushed to the
        // right edge.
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
        // A Binding with only a path resolves against the inherited DataContext, here
        // RecordCountText of the view model; the same holds for every bare Binding in this file.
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
        // The search box exists permanently and is only hidden; the two-way binding writes typed
        // text back to SearchText.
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

        // false keeps the default line joins; only the export and print icons ask for round joins.
        var searchButton = CreateToolButton(SearchIconData, false);
        searchButton.Bind(Button.CommandProperty, new Binding("ToggleSearchCommand"));
        Localize(services, searchButton, ToolTip.TipProperty, "tape.expanded.search");
        Localize(services, searchButton, AutomationProperties.NameProperty, "tape.expanded.search");
        tools.Children.Add(searchButton);

        // Unlike the search and print buttons, export has no command: clicking it opens the Flyout
        // assigned below, and the menu items do the work.
        var exportButton = CreateToolButton(ExportIconData, true);
        exportButton.Name = "PART_ExportButton";
        nameScope.Register("PART_ExportButton", exportButton);
        Localize(services, exportButton, ToolTip.TipProperty, "tape.expanded.exportTape");
        Localize(services, exportButton, AutomationProperties.NameProperty, "tape.expanded.exportTape");

        var copyItem = new MenuItem();
        Localize(services, copyItem, MenuItem.HeaderProperty, "tape.expanded.copyAsText");
        // The handlers are instance methods of the view being built, which is why BuildHeaderBar
        // receives the view and not just the services.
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
        // ShowCurrencyConversion drives both this class and the chip's IsVisible below, so the
        // chip is only ever seen while it carries the active class.
        currencyChip.BindClass("active", new Binding("ShowCurrencyConversion"), null!);
        nameScope.Register("PART_CurrencyChip", currencyChip);
        currencyChip.Bind(Visual.IsVisibleProperty, new Binding("ShowCurrencyConversion"));
        Localize(services, currencyChip, ToolTip.TipProperty, "tape.expanded.currencyConversion");
        Localize(services, currencyChip, AutomationProperties.NameProperty, "tape.expanded.currencyConversion");

        // The host is left empty here; the constructor puts BuildCurrencyPopover's panel into it
        // after finding it by this registered name.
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

        // Null OnContent and OffContent remove the switch's own text, leaving printModeLabel as
        // its only caption; IsChecked writes back to IsPrintPreview.
        var printModeSwitch = new ToggleSwitch { OnContent = null, OffContent = null };
        printModeSwitch.Classes.Add("pill-switch");
        printModeSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("IsPrintPreview") { Mode = BindingMode.TwoWay });
        Localize(services, printModeSwitch, AutomationProperties.NameProperty, "tape.expanded.printModeLabel");
        printMode.Children.Add(printModeSwitch);

        grid.Children.Add(printMode);

        return bar;
    }

    /// <summary>
    /// Shown only while IsExpandedTape is false, through BoolConverters.Not, which makes it the
    /// counterpart of the key footer.
    /// </summary>
    private static Border BuildStatsFooter(IServiceProvider services)
    {
        var footer = new Border();
        DockPanel.SetDock(footer, Dock.Bottom);
        footer.Classes.Add("xtape-foot");
        footer.Bind(Visual.IsVisibleProperty, new Binding("IsExpandedTape") { Converter = BoolConverters.Not });

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        footer.Child = grid;

        // Items and average sit at the left, columns 0 and 1; the empty star column 2 pushes the
        // grand total in column 3 to the right edge.
        var items = CreateStat(services, 2, "xstat-lbl", "tape.expanded.itemsLabel", "xstat-num", "ItemsText");
        Grid.SetColumn(items, 0);
        grid.Children.Add(items);

        var average = CreateStat(services, 2, "xstat-lbl", "tape.expanded.averageLabel", "xstat-num", "AverageValueText");
        Grid.SetColumn(average, 1);
        average.Margin = new Thickness(22, 0, 0, 0);
        grid.Children.Add(average);

        // The grand total uses wider label spacing, 3 against 2, and its own label and number
        // classes.
        var grandTotal = CreateStat(services, 3, "xgt-lbl", "tape.expanded.grandTotalLabel", "xgt-num", "FooterText");
        Grid.SetColumn(grandTotal, 3);
        grid.Children.Add(grandTotal);

        return footer;
    }

    /// <summary>
    /// Shown only while IsExpandedTape is true. Four equal star columns get 4-unit inner margins,
    /// so neighbouring keys are 8 units apart and the outer edges stay flush with the padding.
    /// </summary>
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
        // The count key shows a literal "#" with no localisation key.
        countText.Text = "#";
        grid.Children.Add(CreateKey(2, new Thickness(4, 0, 4, 0), countText));

        var grandTotalText = CreateKeyText();
        Localize(services, grandTotalText, TextBlock.TextProperty, "tape.expanded.grandTotalMark");
        var grandTotalKey = CreateKey(3, new Thickness(4, 0, 0, 0), grandTotalText);
        // Only the grand-total key gets the accent class.
        grandTotalKey.Classes.Add("xpk-accent");
        grid.Children.Add(grandTotalKey);

        return footer;
    }

    /// <summary>
    /// A plain Panel places both children in the same area; their opposite IsExpandedTape bindings
    /// keep exactly one visible.
    /// </summary>
    private static Panel BuildTapeBody(IServiceProvider services)
    {
        var body = new Panel();

        // With horizontal scrolling disabled, the centred paper is measured against the viewport
        // width and the roll only scrolls vertically.
        var paperScroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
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

        // FuncDataTemplate<TapeRollLineViewModel> only matches items of that type and calls
        // BuildRollLineTemplate once for each realised item.
        var rollLines = new ItemsControl
        {
            Margin = new Thickness(0, 4, 0, 0),
            ItemTemplate = new FuncDataTemplate<TapeRollLineViewModel>((_, _) => BuildRollLineTemplate(services))
        };
        rollLines.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleRolls"));
        roll.Children.Add(rollLines);

        var conversion = new StackPanel();
        conversion.Classes.Add("proll-conv");
        // The conversion block, from its dash down to its lines, appears only while
        // ShowCurrencyConversion is true.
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

        // A negative margin of 26 on each side lets the bottom tear reach past the roll's content
        // width; the top tear has no such margin.
        var bottomTear = new Rectangle { Margin = new Thickness(-26, 10, -26, 0) };
        bottomTear.Classes.Add("proll-tear");
        roll.Children.Add(bottomTear);

        body.Children.Add(paperScroller);

        // Rows come from the row template in the markup resources, and BuildTapeItemsPanel
        // supplies a VirtualizingStackPanel, so only rows near the viewport are realised.
        var lines = new ListBox
        {
            SelectionMode = SelectionMode.Single,
            ItemsPanel = new FuncTemplate<Panel>(() => BuildTapeItemsPanel(services)),
            ItemTemplate = new FuncDataTemplate<ExpandedTapeRowViewModel>((_, _) => BuildTapeRowTemplate(services))
        };
        lines.Classes.Add("xtape-list");
        lines.Bind(Visual.IsVisibleProperty, new Binding("IsExpandedTape") { Converter = BoolConverters.Not });
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        // Attached property on the ListBox reaches the ScrollViewer inside its template and turns
        // off horizontal scrolling there.
        ScrollViewer.SetHorizontalScrollBarVisibility(lines, ScrollBarVisibility.Disabled);
        body.Children.Add(lines);

        return body;
    }

    /// <summary>
    /// The stroke binds to the Foreground of the nearest ancestor Button, so the icon takes
    /// whatever foreground the tool button's styles give it in each state.
    /// </summary>
    private static Button CreateToolButton(string iconData, bool roundJoin)
    {
        var icon = new Path
        {
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse(iconData)
        };
        if (roundJoin)
            icon.StrokeJoin = PenLineJoin.Round;
        icon.Bind(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
        });

        // The Path sits on a fixed 17x17 canvas, where it is drawn at its own coordinates without
        // stretching, inside a fixed 32x32 button.
        var canvas = new Canvas { Width = 17, Height = 17 };
        canvas.Children.Add(icon);

        var button = new Button { Width = 32, Height = 32, Content = canvas };
        button.Classes.Add("tool");
        return button;
    }

    /// <summary>
    /// Stacks a localised label above a value TextBlock bound to valuePath; spacing and the two
    /// style classes let the grand total differ from the other stats.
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

    /// <summary>
    /// IsHitTestVisible false stops pointer input reaching these buttons, so the keys look like
    /// keys but cannot be pressed; they carry no command either.
    /// </summary>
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

    /// <summary>
    /// If the localisation extension yields a BindingBase, it is bound so the target follows
    /// whatever that binding tracks; any other result is stored once as a local value.
    /// </summary>
    private static void Localize(IServiceProvider services, AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new LocExtension(key).ProvideValue(services);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// One static service provider, created when the type is first used, is shared by every view
    /// instance and passed to all builders and to Localize.
    /// </summary>
    private static readonly IServiceProvider Services = XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null!);

    public ExpandedTapeView()
    {
        // The row template and the print-roll styles come from ExpandedTapeView.axaml; the rest is built here.
        InitializeComponent();
        // Must follow InitializeComponent: BuildLayout replaces Content with its DockPanel, and
        // the row template lookup needs the resources loaded by the markup.
        BuildLayout(Services, this);
        // The pattern match skips the popover fill if the scope or the named host is missing.
        if (NameScope.GetNameScope(this)?.Find<ContentControl>("PART_CurrencyPopoverHost") is { } popoverHost)
            popoverHost.Content = BuildCurrencyPopover(Services);
    }

    /// <summary>
    /// Null when there is no DataContext or it is another type; every handler below checks this
    /// before acting.
    /// </summary>
    private ExpandedTapeViewModel? ViewModel => DataContext as ExpandedTapeViewModel;

    /// <summary>Each list row shows the TapeRowTemplate of ExpandedTapeView.axaml, looked up from the view's resources.</summary>
    private static Control BuildTapeRowTemplate(IServiceProvider services)
    {
        var row = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // An empty Binding makes the content the item itself, the row view model; the
        // ContentTemplate resource is resolved once the row is in the tree and then renders it.
        row.Bind(ContentControl.ContentProperty, new Binding());
        row.Bind(ContentControl.ContentTemplateProperty, row.GetResourceObservable("TapeRowTemplate"));
        return row;
    }

    private static Panel BuildTapeItemsPanel(IServiceProvider services) => new VirtualizingStackPanel();

    /// <summary>One line of the paper roll: label and value, the note below.</summary>
    private static Control BuildRollLineTemplate(IServiceProvider services)
    {
        // Label fills the star column and the value hugs the right; the note on the second row
        // spans both columns.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };
        grid.Classes.Add("proll-line");
        // Adds the "total" class while IsTotal is true, and "neg" below does the same for
        // IsNegative, so styles can mark those lines.
        grid.BindClass("total", new Binding("IsTotal"), null!);

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var value = new TextBlock { TextAlignment = TextAlignment.Right };
        Grid.SetColumn(value, 1);
        value.Classes.Add("val");
        value.BindClass("neg", new Binding("IsNegative"), null!);
        value.Bind(TextBlock.TextProperty, new Binding("ValueText"));
        grid.Children.Add(value);

        var note = new TextBlock();
        Grid.SetRow(note, 1);
        Grid.SetColumnSpan(note, 2);
        note.Classes.Add("note");
        note.Bind(TextBlock.TextProperty, new Binding("NoteText"));
        // When HasNote is false the note is hidden, so a line without a note takes only its first
        // row's height.
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        grid.Children.Add(note);
        return grid;
    }

    /// <summary>One conversion target: currency, rate (4 dp), converted grand total and the stale flag.</summary>
    private static Control BuildConversionRowTemplate(IServiceProvider services)
    {
        // Columns hold currency code, rate and amount; the code fills the remaining width and
        // shows CurrencyName as its tooltip.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(0, 2, 0, 2) };
        grid.Classes.Add("proll-line");

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("CurrencyCode"));
        name.Bind(ToolTip.TipProperty, new Binding("CurrencyName"));
        grid.Children.Add(name);

        var rate = new TextBlock { Margin = new Thickness(12, 0, 12, 0) };
        Grid.SetColumn(rate, 1);
        rate.Classes.Add("note");
        rate.Bind(TextBlock.TextProperty, new Binding("RateText"));
        grid.Children.Add(rate);

        var amount = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(amount, 2);
        var stale = new TextBlock { Text = "stale".Tr() };
        stale.Classes.Add("stale");
        // The stale marker appears only while IsStale is true, just left of the converted amount
        // in the horizontal stack.
        stale.Bind(Visual.IsVisibleProperty, new Binding("IsStale"));
        amount.Children.Add(stale);
        var converted = new TextBlock();
        converted.Classes.Add("val");
        converted.Bind(TextBlock.TextProperty, new Binding("ConvertedText"));
        amount.Children.Add(converted);
        grid.Children.Add(amount);
        return grid;
    }

    /// <summary>The currency chip's popover: Ad-hoc or a saved profile, the targets, and the profile manager.</summary>
    private static Control BuildCurrencyPopover(IServiceProvider services)
    {
        // The bindings in this panel assume a DataContext that exposes Currency.ProfileMenuItems,
        // ConversionHeaderText, ConversionLines and ManageProfilesCommand.
        var panel = new StackPanel { Spacing = 6, Width = 320 };

        var profiles = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TapeProfileMenuItem>((_, _) =>
            {
                // Tag docks left and check docks right; the name and sub stack is added last, so
                // the DockPanel gives it the remaining width.
                var tag = new TextBlock { Width = 36, FontWeight = FontWeight.Bold };
                tag.Bind(TextBlock.TextProperty, new Binding("Tag"));
                var name = new TextBlock { FontWeight = FontWeight.SemiBold };
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                var sub = new TextBlock { FontSize = 11, Opacity = 0.7 };
                sub.Bind(TextBlock.TextProperty, new Binding("Sub"));
                var check = new TextBlock { Text = "✓" };
                check.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
                var row = new DockPanel();
                DockPanel.SetDock(tag, Dock.Left);
                DockPanel.SetDock(check, Dock.Right);
                row.Children.Add(tag);
                row.Children.Add(check);
                row.Children.Add(new StackPanel { Children = { name, sub } });
                var button = new Button { Content = row, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
                // The item's own DataContext is a TapeProfileMenuItem, so the command is taken
                // from the DataContext of the enclosing ItemsControl, with the item's Id as
                // parameter.
                button.Bind(Button.CommandProperty, new Binding("DataContext.SelectProfileCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                });
                button.Bind(Button.CommandParameterProperty, new Binding("Id"));
                return button;
            })
        };
        profiles.Bind(ItemsControl.ItemsSourceProperty, new Binding("Currency.ProfileMenuItems"));
        panel.Children.Add(profiles);

        panel.Children.Add(CreateDash());
        var header = new TextBlock { FontSize = 11, Opacity = 0.7 };
        header.Bind(TextBlock.TextProperty, new Binding("ConversionHeaderText"));
        panel.Children.Add(header);
        var targets = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TapeConversionRowViewModel>((_, _) => BuildConversionRowTemplate(services))
        };
        targets.Bind(ItemsControl.ItemsSourceProperty, new Binding("ConversionLines"));
        panel.Children.Add(targets);

        var manage = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        Localize(services, manage, ContentControl.ContentProperty, "tape.expanded.manageProfiles");
        manage.Bind(Button.CommandProperty, new Binding("ManageProfilesCommand"));
        panel.Children.Add(manage);
        return panel;
    }

    // ----- header actions -----

    private async void OnCopyAsTextClick(object? sender, RoutedEventArgs e)
    {
        // Copies the view model's plain-text rendering; with no view model or no clipboard on the
        // top level, the click does nothing.
        if (ViewModel is { } vm && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(vm.ToPlainText());
    }

    /// <summary>Saves through the save dialog; where no dialog opens here, into the user's documents folder.</summary>
    private async void OnSaveAsTextClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm)
            return;
        var text = vm.ToPlainText();
        // Invariant culture keeps the name ASCII digits only, with local time from DateTime.Now;
        // at five past two in the afternoon the time part reads 1405.
        var suggested = "meldero-tape-" + DateTime.Now.ToString("yyyyMMdd-HHmm", System.Globalization.CultureInfo.InvariantCulture) + ".txt";
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        // A missing storage provider, or one that cannot save, goes straight to the
        // documents-folder path below.
        if (provider is { CanSave: true })
        {
            try
            {
                // Exceptions from picking or writing fall through to the folder path unless they
                // are IOExceptions, which the filter lets leave the handler.
                var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save tape as text".Tr(),
                    SuggestedFileName = suggested,
                    DefaultExtension = "txt",
                });
                // Null means the dialog was dismissed; nothing is written and no folder copy is
                // made.
                if (file is null)
                    return;
                // The writer is disposed before the stream, reverse declaration order, so its
                // buffered text is flushed into the stream before the stream closes.
                await using var stream = await file.OpenWriteAsync();
                await using var writer = new System.IO.StreamWriter(stream);
                await writer.WriteAsync(text);
                return;
            }
            catch (Exception ex) when (ex is not System.IO.IOException)
            {
                // No dialog service on this desktop: the stand-in path below.
            }
        }
        // CreateDirectory does nothing if the folder exists, so calling it after GetFolderPath
        // with Create is harmless.
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        System.IO.Directory.CreateDirectory(folder);
        var path = System.IO.Path.Combine(folder, suggested);
        await System.IO.File.WriteAllTextAsync(path, text);
        // The full path is reported only on this path; a save through the dialog leaves
        // PrintStatusText unchanged.
        vm.PrintStatusText = "Saved to {0}".Tr(path);
    }

    // ----- row actions (ExpandedTapeView.axaml) -----

    private static ExpandedTapeRowViewModel? RowOf(object? sender) => (sender as Control)?.DataContext as ExpandedTapeRowViewModel;

    /// <summary>Tapping a row (not its buttons or editor) recalls its value into the calculator.</summary>
    private void OnRowTapped(object? sender, TappedEventArgs e)
    {
        // Tapped bubbles from the element actually hit; FindAncestorOfType with true also checks
        // that element itself, so taps on or inside any Button or TextBox are ignored.
        if (e.Source is Visual source && (source.FindAncestorOfType<Button>(true) is not null || source.FindAncestorOfType<TextBox>(true) is not null))
            return;
        // RowOf reads the sender's DataContext, which inside the row template is the row view
        // model; any other sender yields null and the handler does nothing.
        if (RowOf(sender) is { } row)
            ViewModel?.Recall(row);
    }

    /// <summary>The inline editor takes the focus each time it shows.</summary>
    private void OnEditorAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // A PropertyChanged handler is hooked when the editor joins the tree; each time IsVisible
        // turns true, focus and select-all are posted so they run after the current change
        // notification finishes.
        if (sender is not TextBox editor)
            return;
        editor.PropertyChanged += (_, change) =>
        {
            if (change.Property == Visual.IsVisibleProperty && editor.IsVisible)
                Dispatcher.UIThread.Post(() =>
                {
                    editor.Focus();
                    editor.SelectAll();
                });
        };
    }

    /// <summary>
    /// Enter commits and Escape cancels the row's edit, and only these two are marked handled; any
    /// other key returns early, so the TextBox processes it normally.
    /// </summary>
    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        if (RowOf(sender) is not { } row || ViewModel is not { } vm)
            return;
        if (e.Key == Key.Enter)
            vm.CommitEdit(row);
        else if (e.Key == Key.Escape)
            vm.CancelEdit(row);
        else
            return;
        e.Handled = true;
    }

    private void OnEditRowClick(object? sender, RoutedEventArgs e)
    {
        // Starts inline editing of the row whose button was clicked; showing the editor then
        // triggers the focus logic in OnEditorAttached.
        if (RowOf(sender) is { } row)
            ViewModel?.BeginEdit(row);
    }

    private void OnSaveNoteClick(object? sender, RoutedEventArgs e)
    {
        // A button inside a flyout has a PopupRoot as its top level, whose Parent is the Popup to
        // close; from any other top level the pattern fails and nothing is closed.
        if (RowOf(sender) is { } row)
            ViewModel?.SaveNote(row);
        // The note's flyout closes with the save.
        if (sender is Control button && TopLevel.GetTopLevel(button) is PopupRoot { Parent: Popup popup })
            popup.Close();
    }

    private async void OnCopyRowClick(object? sender, RoutedEventArgs e)
    {
        // Copies only this row, formatted by the static RowText, unlike the header's copy, which
        // takes the whole tape.
        if (RowOf(sender) is { } row && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(ExpandedTapeViewModel.RowText(row));
    }

    private void OnDeleteRowClick(object? sender, RoutedEventArgs e)
    {
        // Deletion goes straight to the view model, with no confirmation step in the view.
        if (RowOf(sender) is { } row)
            ViewModel?.DeleteRow(row);
    }
}
