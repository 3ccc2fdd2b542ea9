/*
 * Builds the whole distribution screen in code. The root grid has a main area and a 268-pixel
 * sidebar, and the main area docks a header above a three-column body of groups, inputs and plot.
 * Every visual value comes from one of three sources: a theme resource through BindResource, a
 * data-context property through BindPath, or a localised string through SetLocalised. View-model
 * flags such as IsVariable, IsList, ShowResultCard, ShowResultTable and HasError decide which
 * sections are visible. The field template is created once, stored under "distField", and shared
 * by both the parameter list and the input list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Meldero.Desktop.Controls.Distribution;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.School.Distribution;
using Meldero.Desktop.ViewModels.School.Statistics;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Meldero.Desktop.Views.School;

public partial class SchoolDistributionView : UserControl
{
    /// <summary>
    /// Calls this class's own InitializeComponent below, which builds the tree in code instead of
    /// loading markup.
    /// </summary>
    public SchoolDistributionView() { InitializeComponent(); }

    /// <summary>
    /// The field template is put into Resources before any child is built, so lookups by
    /// "distField" can find it. The header is added to the DockPanel before the body because the
    /// body, as the last child, fills whatever space the header leaves. The name scope is attached
    /// and completed only after the tree exists.
    /// </summary>
    private void InitializeComponent()
    {
        var fieldTemplate = CreateFieldTemplate();
        Resources["distField"] = fieldTemplate;

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("*,268") };
        Content = root;

        var main = new DockPanel();
        Grid.SetColumn(main, 0);
        BindResource(main, Panel.BackgroundProperty, "brush.surface");
        root.Children.Add(main);

        main.Children.Add(BuildHeader());
        main.Children.Add(BuildBody(fieldTemplate));

        root.Children.Add(BuildSidebar());

        var scope = new NameScope();
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Static because every value is either a resource or a path binding. Path bindings resolve
    /// against the DataContext the header inherits once it is in the tree. The left column holds
    /// the title and the Subline text. The Auto column on the right holds the mode switch and the
    /// Meta text.
    /// </summary>
    private static Border BuildHeader()
    {
        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 14),
        };
        // The header needs Dock.Top; otherwise the DockPanel would dock it left, beside the body.
        DockPanel.SetDock(header, Dock.Top);
        BindResource(header, Border.BackgroundProperty, "brush.bar");
        BindResource(header, Border.BorderBrushProperty, "brush.line");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Child = grid;

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = CreateStyledText("font.ui", 16, "brush.ink");
        title.FontWeight = FontWeight.Bold;
        SetLocalised(title, TextBlock.TextProperty, "school.dist.title");
        titles.Children.Add(title);

        var subline = CreateStyledText("font.mono", 11.5, "brush.ink.dim");
        subline.Margin = new Thickness(0, 3, 0, 0);
        BindPath(subline, TextBlock.TextProperty, "Subline");
        titles.Children.Add(subline);
        grid.Children.Add(titles);

        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(tools, 1);

        // Both segments run the same SelectModeCommand and differ only in the DistInputMode value
        // they pass. Their "on" class follows IsVariable or IsList, so the highlight comes from
        // the view model rather than from the clicks.
        var modeSwitch = CreateFramedBorder(10, new Thickness(3));
        var modes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        var variableMode = CreateSegmentButton("IsVariable", "SelectModeCommand", DistInputMode.Variable, "school.dist.modeVariable");
        // A shared minimum width of 64 keeps the two segments from shrinking to the width of their
        // labels.
        variableMode.MinWidth = 64;
        modes.Children.Add(variableMode);
        var listMode = CreateSegmentButton("IsList", "SelectModeCommand", DistInputMode.List, "school.dist.modeList");
        listMode.MinWidth = 64;
        modes.Children.Add(listMode);
        modeSwitch.Child = modes;
        tools.Children.Add(modeSwitch);

        var meta = CreateStyledText("font.mono", 11, "brush.ink.dim");
        BindPath(meta, TextBlock.TextProperty, "Meta");
        tools.Children.Add(meta);

        grid.Children.Add(tools);
        return header;
    }

    /// <summary>
    /// The first two columns are fixed at 168 and 296 pixels, and the plot pane takes the rest. The
    /// plot therefore gets all the extra space when the window widens.
    /// </summary>
    private Grid BuildBody(IDataTemplate fieldTemplate)
    {
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("168,296,*") };

        var groupsPane = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        Grid.SetColumn(groupsPane, 0);
        BindResource(groupsPane, Border.BackgroundProperty, "brush.screen");
        BindResource(groupsPane, Border.BorderBrushProperty, "brush.line");

        // Each group is drawn by CreateGroupTemplate. The ScrollViewer around the list shows a
        // vertical bar only when the groups overflow.
        var groups = new ItemsControl
        {
            Margin = new Thickness(12, 2),
            ItemTemplate = CreateGroupTemplate(),
        };
        BindPath(groups, ItemsControl.ItemsSourceProperty, "Groups");
        groupsPane.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = groups,
        };
        body.Children.Add(groupsPane);

        body.Children.Add(BuildInputPane(fieldTemplate));
        body.Children.Add(BuildPlotPane());
        return body;
    }

    /// <summary>
    /// The pane lives in column 1 of the body grid. Its content sits inside a ScrollViewer so long
    /// parameter or result lists scroll instead of being clipped.
    /// </summary>
    private Border BuildInputPane(IDataTemplate fieldTemplate)
    {
        var pane = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        Grid.SetColumn(pane, 1);
        BindResource(pane, Border.BackgroundProperty, "brush.surface");
        BindResource(pane, Border.BorderBrushProperty, "brush.line");

        var stack = new StackPanel { Margin = new Thickness(18), Spacing = 16 };
        pane.Child = new ScrollViewer { Content = stack };

        var formSwitch = CreateFramedBorder(10, new Thickness(3));
        // Three columns give each form button an equal third of the width. CreateFormButton
        // stretches each button to fill its cell.
        var forms = new UniformGrid { Columns = 3 };
        forms.Children.Add(CreateFormButton("IsPd", DistForm.Pd, "school.dist.formPd"));
        forms.Children.Add(CreateFormButton("IsCd", DistForm.Cd, "school.dist.formCd"));
        forms.Children.Add(CreateFormButton("IsInverse", DistForm.Inverse, "school.dist.formInverse"));
        formSwitch.Child = forms;
        stack.Children.Add(formSwitch);

        var parameters = new StackPanel { Spacing = 11 };
        var parametersLabel = CreateSectionLabel();
        SetLocalised(parametersLabel, TextBlock.TextProperty, "school.dist.parameters");
        parameters.Children.Add(parametersLabel);
        // The parameters use the same field template as the inputs, so both lists look the same.
        var parameterList = new ItemsControl { ItemTemplate = fieldTemplate };
        BindPath(parameterList, ItemsControl.ItemsSourceProperty, "Parameters");
        parameters.Children.Add(parameterList);
        stack.Children.Add(parameters);

        stack.Children.Add(BuildInputSection(fieldTemplate));
        stack.Children.Add(BuildResultSection());
        return pane;
    }

    /// <summary>
    /// Both input styles are always built, and visibility alone chooses between them. The Inputs
    /// list shows when IsVariable is true, and the pasted-list block shows when IsList is true. The
    /// heading is bound to InputHeading, so its text can change with the mode.
    /// </summary>
    private static StackPanel BuildInputSection(IDataTemplate fieldTemplate)
    {
        var section = new StackPanel { Spacing = 11 };

        var heading = CreateSectionLabel();
        BindPath(heading, TextBlock.TextProperty, "InputHeading");
        section.Children.Add(heading);

        var inputs = new ItemsControl { ItemTemplate = fieldTemplate };
        BindPath(inputs, Visual.IsVisibleProperty, "IsVariable");
        BindPath(inputs, ItemsControl.ItemsSourceProperty, "Inputs");
        section.Children.Add(inputs);

        var list = new StackPanel { Spacing = 9 };
        BindPath(list, Visual.IsVisibleProperty, "IsList");

        var listHeader = CreateFramedBorder(9, new Thickness(11, 8));
        var listHeaderGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var listName = CreateStyledText("font.ui", 12.5, "brush.ink");
        listName.FontWeight = FontWeight.SemiBold;
        BindPath(listName, TextBlock.TextProperty, "ListName");
        listHeaderGrid.Children.Add(listName);
        // The geometry is scaled by CreateIcon to 14 pixels. It sits in the Auto column at the
        // right of the list name.
        var chevron = CreateIcon(14, "brush.ink.dim", 1.6, "M6 9 l6 6 6 -6");
        Grid.SetColumn(chevron, 1);
        listHeaderGrid.Children.Add(chevron);
        listHeader.Child = listHeaderGrid;
        list.Children.Add(listHeader);

        var paste = new Border();
        paste.Classes.Add("dist-paste");
        var pasteGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var clipboard = CreateIcon(15, "brush.accent", 1.6,
            "M9 5 H7 a2 2 0 0 0 -2 2 v12 a2 2 0 0 0 2 2 h10 a2 2 0 0 0 2 -2 V7 a2 2 0 0 0 -2 -2 h-2 M9 3 h6 v4 h-6 z");
        clipboard.Margin = new Thickness(0, 0, 8, 0);
        clipboard.VerticalAlignment = VerticalAlignment.Top;
        pasteGrid.Children.Add(clipboard);

        // AcceptsReturn and wrapping let a multi-line column of values be pasted in. MinHeight
        // keeps the box about two lines tall when it is empty.
        var listInput = new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 58,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(listInput, 1);
        listInput.Classes.Add("app-input");
        listInput.Classes.Add("overlay");
        // The binding is made two-way explicitly so that typed or pasted text flows back into
        // ListInput on the data context.
        listInput.Bind(TextBox.TextProperty, new ReflectionBinding("ListInput") { Mode = BindingMode.TwoWay });
        SetLocalised(listInput, TextBox.PlaceholderTextProperty, "school.dist.pasteColumn");
        BindResource(listInput, TemplatedControl.FontFamilyProperty, "font.display");
        pasteGrid.Children.Add(listInput);
        paste.Child = pasteGrid;
        list.Children.Add(paste);

        section.Children.Add(list);
        return section;
    }

    /// <summary>
    /// Holds three alternative outputs: a single-value card, a table, and an error box. Each output
    /// and its label are bound to the same flag (ShowResultCard, ShowResultTable or HasError). The
    /// card label and the error label share one localised key but appear under different flags.
    /// </summary>
    private StackPanel BuildResultSection()
    {
        var section = new StackPanel { Spacing = 11 };

        var cardLabel = CreateSectionLabel();
        SetLocalised(cardLabel, TextBlock.TextProperty, "school.dist.result");
        BindPath(cardLabel, Visual.IsVisibleProperty, "ShowResultCard");
        section.Children.Add(cardLabel);

        var tableLabel = CreateSectionLabel();
        SetLocalised(tableLabel, TextBlock.TextProperty, "school.dist.resultColumn");
        BindPath(tableLabel, Visual.IsVisibleProperty, "ShowResultTable");
        section.Children.Add(tableLabel);

        var errorLabel = CreateSectionLabel();
        SetLocalised(errorLabel, TextBlock.TextProperty, "school.dist.result");
        BindPath(errorLabel, Visual.IsVisibleProperty, "HasError");
        section.Children.Add(errorLabel);

        var card = CreateFramedBorder(16, new Thickness(20, 18));
        BindPath(card, Visual.IsVisibleProperty, "ShowResultCard");
        var cardStack = new StackPanel { Spacing = 6 };
        var resultLabel = new TextBlock();
        BindPath(resultLabel, TextBlock.TextProperty, "ResultLabel");
        resultLabel.Classes.Add("stat-lab");
        cardStack.Children.Add(resultLabel);
        var resultValue = new TextBlock();
        resultValue.Classes.Add("dist-resval");
        // The "ghost" class is added while ResultIsGhost is true and removed when it turns false.
        // That lets styles dim the value without the view swapping text blocks.
        resultValue.BindClass("ghost", new ReflectionBinding("ResultIsGhost"), null);
        BindPath(resultValue, TextBlock.TextProperty, "ResultText");
        cardStack.Children.Add(resultValue);
        var resultSub = CreateStyledText("font.mono", 11, "brush.ink.dim");
        BindPath(resultSub, TextBlock.TextProperty, "ResultSub");
        // The sub-line appears only in the ghost state, alongside the dimmed value.
        BindPath(resultSub, Visual.IsVisibleProperty, "ResultIsGhost");
        cardStack.Children.Add(resultSub);
        card.Child = cardStack;
        section.Children.Add(card);

        var table = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13),
        };
        BindPath(table, Visual.IsVisibleProperty, "ShowResultTable");
        BindResource(table, Border.BorderBrushProperty, "brush.line");
        var tableStack = new StackPanel();
        // The header splits its width 1 to 1.2, so in a 440-pixel table the input column gets 200
        // pixels and the result column 240.
        var tableHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,1.2*") };
        BindResource(tableHeader, Panel.BackgroundProperty, "brush.screen");
        var inputHeader = CreateSectionLabel();
        Grid.SetColumn(inputHeader, 0);
        BindPath(inputHeader, TextBlock.TextProperty, "ListInputHeader");
        inputHeader.Padding = new Thickness(14, 9);
        tableHeader.Children.Add(inputHeader);
        var resultHeader = CreateSectionLabel();
        Grid.SetColumn(resultHeader, 1);
        BindPath(resultHeader, TextBlock.TextProperty, "ListResultHeader");
        resultHeader.Padding = new Thickness(14, 9);
        tableHeader.Children.Add(resultHeader);
        tableStack.Children.Add(tableHeader);
        // Each row of ListRows is drawn by CreateListRowTemplate under these two headers.
        var rows = new ItemsControl { ItemTemplate = CreateListRowTemplate() };
        BindPath(rows, ItemsControl.ItemsSourceProperty, "ListRows");
        tableStack.Children.Add(rows);
        table.Child = tableStack;
        section.Children.Add(table);

        var error = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14),
        };
        BindPath(error, Visual.IsVisibleProperty, "HasError");
        BindResource(error, Border.BackgroundProperty, "brush.accent.soft");
        BindResource(error, Border.BorderBrushProperty, "brush.op.border");
        var errorGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // A triangle with a vertical stroke and a dot, drawn in the negative semantic brush.
        var warning = CreateIcon(20, "brush.semantic.negative", 1.7, "M12 3 L2 20 H22 Z M12 10 V15 M12 18 h0.01");
        warning.Margin = new Thickness(0, 1, 11, 0);
        warning.VerticalAlignment = VerticalAlignment.Top;
        errorGrid.Children.Add(warning);

        // The stack shows the error title, a wrapped message, and the offending value bound from
        // ErrorBadValue, in that order from top to bottom.
        var errorText = new StackPanel { Spacing = 5 };
        Grid.SetColumn(errorText, 1);
        var errorTitle = CreateStyledText("font.ui", 13.5, "brush.ink");
        errorTitle.FontWeight = FontWeight.Bold;
        BindPath(errorTitle, TextBlock.TextProperty, "ErrorTitle");
        errorText.Children.Add(errorTitle);
        var errorMessage = CreateStyledText("font.mono", 11.5, "brush.ink.dim");
        errorMessage.TextWrapping = TextWrapping.Wrap;
        BindPath(errorMessage, TextBlock.TextProperty, "ErrorMessage");
        errorText.Children.Add(errorMessage);
        var errorValue = CreateStyledText("font.mono", 12, "brush.semantic.negative");
        errorValue.FontWeight = FontWeight.SemiBold;
        BindPath(errorValue, TextBlock.TextProperty, "ErrorBadValue");
        errorText.Children.Add(errorValue);
        errorGrid.Children.Add(errorText);
        error.Child = errorGrid;
        section.Children.Add(error);

        return section;
    }

    /// <summary>
    /// A plain Panel stacks its children in the same area. The canvas fills the pane, and the
    /// badges, trace box and area box are aligned on top of it. Later children draw above earlier
    /// ones, so the overlays stay visible over the plot.
    /// </summary>
    private Panel BuildPlotPane()
    {
        var pane = new Panel();
        Grid.SetColumn(pane, 2);
        BindResource(pane, Panel.BackgroundProperty, "brush.paper");

        // The plot data comes from Plot. Every brush is bound to a theme resource, so the canvas
        // takes on new theme brushes without being rebuilt.
        var canvas = new DistributionCanvas();
        BindPath(canvas, DistributionCanvas.PlotProperty, "Plot");
        BindResource(canvas, DistributionCanvas.InkBrushProperty, "brush.ink");
        BindResource(canvas, DistributionCanvas.InkDimBrushProperty, "brush.ink.dim");
        BindResource(canvas, DistributionCanvas.LineBrushProperty, "brush.line");
        BindResource(canvas, DistributionCanvas.AccentBrushProperty, "brush.accent");
        BindResource(canvas, DistributionCanvas.AccentSoftBrushProperty, "brush.accent.soft");
        BindResource(canvas, DistributionCanvas.SurfaceBrushProperty, "brush.surface");
        pane.Children.Add(canvas);

        var badges = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16, 14),
        };
        // The badges use the same IsPd, IsCd and IsInverse flags as the form buttons, so the badge
        // for the selected form carries the "on" class.
        badges.Children.Add(CreateBadge("IsPd", "school.dist.formPd"));
        badges.Children.Add(CreateBadge("IsCd", "school.dist.formCd"));
        badges.Children.Add(CreateBadge("IsInverse", "school.dist.formInverse"));
        pane.Children.Add(badges);

        var trace = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 14, 18, 0),
        };
        trace.Classes.Add("dist-trace");
        var traceStack = new StackPanel { Spacing = 4 };
        var traceTitle = CreateStyledText("font.ui", 9.5, "brush.ink.dim");
        traceTitle.FontWeight = FontWeight.Bold;
        BindPath(traceTitle, TextBlock.TextProperty, "TraceTitle");
        traceStack.Children.Add(traceTitle);
        // Both the panel that lays out the trace segments and the template for each segment come
        // from helpers. The items come from TraceSegments.
        var segments = new ItemsControl
        {
            ItemsPanel = CreateTracePanelTemplate(),
            ItemTemplate = CreateTraceSegmentTemplate(),
        };
        BindPath(segments, ItemsControl.ItemsSourceProperty, "TraceSegments");
        traceStack.Children.Add(segments);
        trace.Child = traceStack;
        pane.Children.Add(trace);

        var area = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 18),
        };
        area.Classes.Add("dist-area");
        // The area readout in the bottom centre appears only while ShowArea is true.
        BindPath(area, Visual.IsVisibleProperty, "ShowArea");
        var areaStack = new StackPanel();
        var areaLabel = CreateStyledText("font.mono", 10, "brush.ink.dim");
        BindPath(areaLabel, TextBlock.TextProperty, "AreaLabel");
        areaStack.Children.Add(areaLabel);
        var areaValue = CreateStyledText("font.display", 19, "brush.accent");
        areaValue.FontWeight = FontWeight.SemiBold;
        BindPath(areaValue, TextBlock.TextProperty, "AreaValue");
        areaStack.Children.Add(areaValue);
        area.Child = areaStack;
        pane.Children.Add(area);

        return pane;
    }

    /// <summary>
    /// Docked in the root grid's fixed column. The footer is added first with Dock.Bottom, and the
    /// variables block follows with Dock.Top. Because LastChildFill is set, the working list, added
    /// last, fills the space left between them.
    /// </summary>
    private Border BuildSidebar()
    {
        var sidebar = new Border { BorderThickness = new Thickness(1, 0, 0, 0) };
        Grid.SetColumn(sidebar, 1);
        BindResource(sidebar, Border.BackgroundProperty, "brush.screen");
        BindResource(sidebar, Border.BorderBrushProperty, "brush.line");

        var dock = new DockPanel { LastChildFill = true };
        sidebar.Child = dock;

        var footer = new Border
        {
            Padding = new Thickness(18, 11),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        BindResource(footer, Border.BorderBrushProperty, "brush.line");
        var footerText = CreateStyledText("font.mono", 11, "brush.ink.dim");
        SetLocalised(footerText, TextBlock.TextProperty, "school.dist.footer");
        footer.Child = footerText;
        dock.Children.Add(footer);

        var variables = new StackPanel { Margin = new Thickness(18, 16) };
        DockPanel.SetDock(variables, Dock.Top);
        var variablesHeader = CreateSectionLabel();
        SetLocalised(variablesHeader, TextBlock.TextProperty, "school.dist.variablesHeader");
        variablesHeader.Margin = new Thickness(0, 0, 0, 12);
        variables.Children.Add(variablesHeader);
        // Each variable is drawn by CreateVariableTemplate, and the list comes from Variables.
        var variableList = new ItemsControl { ItemTemplate = CreateVariableTemplate() };
        BindPath(variableList, ItemsControl.ItemsSourceProperty, "Variables");
        variables.Children.Add(variableList);
        dock.Children.Add(variables);

        var working = new StackPanel { Margin = new Thickness(18, 16, 18, 0), Spacing = 7 };
        var workingHeader = CreateSectionLabel();
        SetLocalised(workingHeader, TextBlock.TextProperty, "school.dist.showWorkingHeader");
        working.Children.Add(workingHeader);
        var workingList = new ItemsControl { ItemTemplate = CreateWorkingTemplate() };
        BindPath(workingList, ItemsControl.ItemsSourceProperty, "Working");
        working.Children.Add(workingList);
        dock.Children.Add(working);

        return sidebar;
    }

    /// <summary>
    /// Same as a mode segment except that it runs SelectFormCommand with a DistForm value. It also
    /// stretches to fill its UniformGrid cell instead of sizing to its label.
    /// </summary>
    private static Button CreateFormButton(string flagPath, DistForm form, string labelKey)
    {
        var button = CreateSegmentButton(flagPath, "SelectFormCommand", form, labelKey);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    /// <summary>
    /// The command parameter is fixed when the button is built, while the command itself is found
    /// by path. The "on" class tracks the bool at flagPath, and the label is localised by key.
    /// </summary>
    private static Button CreateSegmentButton(string flagPath, string commandPath, object parameter, string labelKey)
    {
        var button = new Button { CommandParameter = parameter };
        button.Classes.Add("stat-seg");
        button.BindClass("on", new ReflectionBinding(flagPath), null);
        BindPath(button, Button.CommandProperty, commandPath);
        SetLocalised(button, ContentControl.ContentProperty, labelKey);
        return button;
    }

    /// <summary>
    /// Read-only marker that uses the same flag paths as the segment buttons. Its highlight is just
    /// the "on" class, and the look comes from the "dist-badge" styles.
    /// </summary>
    private static Border CreateBadge(string flagPath, string labelKey)
    {
        var badge = new Border();
        badge.Classes.Add("dist-badge");
        badge.BindClass("on", new ReflectionBinding(flagPath), null);
        var text = new TextBlock();
        SetLocalised(text, TextBlock.TextProperty, labelKey);
        badge.Child = text;
        return badge;
    }

    /// <summary>
    /// Shared one-pixel frame with the screen background and line border. It is used for the mode
    /// and form switches, the list header and the result card.
    /// </summary>
    private static Border CreateFramedBorder(double cornerRadius, Thickness padding)
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(cornerRadius),
            Padding = padding,
        };
        BindResource(border, Border.BackgroundProperty, "brush.screen");
        BindResource(border, Border.BorderBrushProperty, "brush.line");
        return border;
    }

    /// <summary>
    /// Only adds the "section-label" class, so font, size and colour come from styles. Callers then
    /// set the text, padding or margin.
    /// </summary>
    private static TextBlock CreateSectionLabel()
    {
        var label = new TextBlock();
        label.Classes.Add("section-label");
        return label;
    }

    /// <summary>
    /// The font family and foreground are resource bindings, so they follow theme changes. Only the
    /// size is fixed.
    /// </summary>
    private static TextBlock CreateStyledText(string fontKey, double fontSize, string foregroundKey)
    {
        var text = new TextBlock { FontSize = fontSize };
        BindResource(text, TextBlock.FontFamilyProperty, fontKey);
        BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
        return text;
    }

    /// <summary>
    /// Geometry.Parse reads the SVG-style path string. Stretch.Uniform scales it into a
    /// size-by-size box with its aspect ratio kept. No fill is set, so only the round-capped
    /// outline is drawn, in the stroke bound from strokeKey.
    /// </summary>
    private static ShapePath CreateIcon(double size, string strokeKey, double strokeThickness, string data)
    {
        var icon = new ShapePath
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            StrokeThickness = strokeThickness,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse(data),
        };
        BindResource(icon, ShapePath.StrokeProperty, strokeKey);
        return icon;
    }

    /// <summary>
    /// GetResourceObservable looks the key up through the control's resource chain. It pushes a new
    /// value whenever that resource changes or the control moves in the tree, which is why theme
    /// brushes and fonts update live.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// A ReflectionBinding resolves the path by reflection against the current DataContext at
    /// runtime. A misspelled path is therefore not caught when the code compiles.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
    {
        target.Bind(property, new ReflectionBinding(path));
    }

    /// <summary>
    /// Runs the XAML localisation markup extension from code by handing it a hand-made service
    /// provider. If the extension returns a binding, the property is bound so the text can follow
    /// language changes. Any other value is set once as a plain value.
    /// </summary>
    private static void SetLocalised(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new LocExtension(key).ProvideValue(new ValueTarget(target, property));
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// Minimal service provider that lets LocExtension see which object and property it is being
    /// applied to, as it would when used from markup.
    /// </summary>
    private sealed class ValueTarget : IServiceProvider, IProvideValueTarget
    {
        public ValueTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        /// <summary>
        /// Returns itself for any service type it implements and null for the rest. For example,
        /// asking for IProvideValueTarget or IServiceProvider gives this object, while asking for
        /// an unrelated interface gives null.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
