/*
 * Builds the whole statistics surface in code, with no markup: a header row with one tab button
 * per tab, and a body whose six panes share one cell. Each pane is shown or hidden by a boolean
 * flag on the DataContext. Every data binding is a ReflectionBinding by property name, resolved at
 * run time against the DataContext the control has at that point. Some panes rebind their
 * DataContext to a sub-object (Calc, Test, Interval or Dist), so their inner paths resolve on that
 * object. Chip buttons reach commands on the list's DataContext through Ancestor. Colours and the
 * UI font come from resource keys through GetResourceObservable, so they follow changes to those
 * resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Controls.Statistics;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.School.Statistics;

namespace Meldero.Desktop.Views.School;

/// <summary>
/// The School Statistics surface (<see cref="SchoolStatisticsViewModel"/>), built in code with the
/// statistics styles (stat-tab, stat-chip, stat-seg, stat-lab, stat-val, stat-distitem): a tab bar and
/// one pane a tab.
/// </summary>
public partial class SchoolStatisticsView : UserControl
{
    public SchoolStatisticsView()
    {
        var root = new DockPanel();
        // Background is bound to the resource rather than read once, so it updates when the
        // resource under that key changes.
        Bind(root, Panel.BackgroundProperty, "brush.surface");
        root.Children.Add(Header());
        // A Panel stacks all six panes in one cell; only the pane whose flag is true is visible,
        // so switching tabs toggles visibility and never rebuilds a pane.
        var body = new Panel();
        body.Children.Add(Pane("IsListTab", ListPane()));
        body.Children.Add(Pane("IsCalcTab", CalcPane()));
        body.Children.Add(Pane("IsGraphTab", GraphPane()));
        // Test and Interval share one builder; the string is the DataContext path that pane binds
        // to, so both panes bind the same member names on different objects.
        body.Children.Add(Pane("IsTestTab", InferencePane("Test")));
        body.Children.Add(Pane("IsIntrTab", InferencePane("Interval")));
        body.Children.Add(Pane("IsDistTab", DistPane()));
        root.Children.Add(body);
        Content = root;
    }

    private static Control Header()
    {
        // The border is drawn only along the bottom edge, one unit thick, separating the tab bar
        // from the panes.
        var header = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(20, 12) };
        DockPanel.SetDock(header, Dock.Top);
        Bind(header, Border.BackgroundProperty, "brush.bar");
        Bind(header, Border.BorderBrushProperty, "brush.line");
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var title = Text(StringTranslate.Tr("Statistics"), 16, "brush.ink");
        title.FontWeight = FontWeight.Bold;
        title.Margin = new Thickness(0, 0, 18, 0);
        title.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(title);
        (StatTab Tab, string Flag, string Label)[] tabs =
        [
            (StatTab.List, "IsListTab", "List"), (StatTab.Calc, "IsCalcTab", "Calc"), (StatTab.Graph, "IsGraphTab", "Graph"),
            (StatTab.Test, "IsTestTab", "Test"), (StatTab.Intr, "IsIntrTab", "Interval"), (StatTab.Dist, "IsDistTab", "Dist"),
        ];
        // Each tuple gives the value passed to SelectTabCommand, the flag that adds the "on"
        // class, and the label before translation; for example (StatTab.Intr, "IsIntrTab",
        // "Interval") makes a button showing the translated "Interval" that selects StatTab.Intr
        // and lights while IsIntrTab is true.
        foreach (var (tab, flag, label) in tabs)
            row.Children.Add(Choice("stat-tab", StringTranslate.Tr(label), flag, "SelectTabCommand", tab));
        header.Child = row;
        return header;
    }

    private static Control Pane(string flag, Control content)
    {
        var scroll = new ScrollViewer { Content = content, Padding = new Thickness(20, 16) };
        // The flag is read from the surface's DataContext; the ScrollViewer wraps the pane, so
        // hiding it hides the pane's whole content.
        scroll.Bind(IsVisibleProperty, new ReflectionBinding(flag));
        return scroll;
    }

    // ---- List: the four lists beside the 1- and 2-variable tables.
    private static Control ListPane()
    {
        // The list editors take the remaining width in the first column, and the tables sit in the
        // Auto column, 360 wide.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var lists = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<StatListInput>((_, _) => ListEditor()),
        };
        // Each item in Lists is a StatListInput and gets its own ListEditor, which binds
        // Column.Name, Column.Sub, Text and Error on that item.
        lists.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Lists"));
        grid.Children.Add(lists);
        var calc = CalcTables(oneVar: true, twoVar: true);
        // The tables bind their inner paths (Source, OneVarCells and the rest) on the Calc object,
        // not on the surface.
        calc.Bind(DataContextProperty, new ReflectionBinding("Calc"));
        calc.Width = 360;
        Grid.SetColumn(calc, 1);
        grid.Children.Add(calc);
        return grid;
    }

    private static Control ListEditor()
    {
        var stack = new StackPanel { Width = 150, Margin = new Thickness(0, 0, 12, 12), Spacing = 4 };
        var name = Text(null, 13, "brush.ink");
        name.FontWeight = FontWeight.Bold;
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("Column.Name"));
        stack.Children.Add(name);
        var sub = Text(null, 10.5, "brush.ink.dim");
        sub.Bind(TextBlock.TextProperty, new ReflectionBinding("Column.Sub"));
        stack.Children.Add(sub);
        var box = new TextBox { AcceptsReturn = true, MinHeight = 220, TextWrapping = TextWrapping.Wrap, PlaceholderText = "2, 4, 4, 5" };
        box.Classes.Add("app-input");
        // Two-way, so typing in the box writes back to the item's Text; the placeholder only shows
        // the comma-separated form while the box is empty.
        box.Bind(TextBox.TextProperty, new ReflectionBinding("Text") { Mode = BindingMode.TwoWay });
        stack.Children.Add(box);
        var error = Text(null, 11, "brush.semantic.negative");
        error.TextWrapping = TextWrapping.Wrap;
        error.Bind(TextBlock.TextProperty, new ReflectionBinding("Error"));
        stack.Children.Add(error);
        return stack;
    }

    /// <summary>The StatCalcViewModel's tables: the 1-variable rows, then the X, Y and joint blocks of the 2-variable table.</summary>
    private static StackPanel CalcTables(bool oneVar, bool twoVar)
    {
        var stack = new StackPanel { Spacing = 10 };
        var source = Text(null, 12, "brush.ink.dim");
        source.Bind(TextBlock.TextProperty, new ReflectionBinding("Source"));
        stack.Children.Add(source);
        // The flags choose which tables are built: ListPane asks for both, while CalcPane builds
        // one instance with each flag, one per section.
        if (oneVar)
        {
            stack.Children.Add(Section(StringTranslate.Tr("1-Variable")));
            stack.Children.Add(Cells("OneVarCells"));
        }
        if (twoVar)
        {
            var two = new StackPanel { Spacing = 10 };
            // Even when twoVar is requested, this block shows only while Calc's IsTwoVar is true.
            two.Bind(IsVisibleProperty, new ReflectionBinding("IsTwoVar"));
            two.Children.Add(Section(StringTranslate.Tr("2-Variable")));
            two.Children.Add(Cells("TwoVarXCells"));
            two.Children.Add(Cells("TwoVarYCells"));
            two.Children.Add(Cells("TwoVarJointCells"));
            stack.Children.Add(two);
        }
        return stack;
    }

    // ---- Calc: X/Y lists, then 1-Var, 2-Var or Regression.
    private static Control CalcPane()
    {
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(ListChoice());
        var sections = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Each segment button passes its CalcSection to SelectSectionCommand and gets the "on"
        // class from the matching flag.
        sections.Children.Add(Choice("stat-seg", StringTranslate.Tr("1-Var"), "IsOneVar", "SelectSectionCommand", CalcSection.OneVar));
        sections.Children.Add(Choice("stat-seg", StringTranslate.Tr("2-Var"), "IsTwoVar", "SelectSectionCommand", CalcSection.TwoVar));
        sections.Children.Add(Choice("stat-seg", StringTranslate.Tr("Regression"), "IsRegression", "SelectSectionCommand", CalcSection.Regression));
        stack.Children.Add(sections);

        var one = CalcTables(oneVar: true, twoVar: false);
        one.Bind(DataContextProperty, new ReflectionBinding("Calc"));
        // The host carries visibility, resolved on the surface's DataContext, while the tables
        // inside bind to Calc. Binding IsOneVar on the tables themselves would resolve it on Calc
        // instead.
        var oneHost = new Panel { Children = { one } };
        oneHost.Bind(IsVisibleProperty, new ReflectionBinding("IsOneVar"));
        stack.Children.Add(oneHost);

        var two = CalcTables(oneVar: false, twoVar: true);
        two.Bind(DataContextProperty, new ReflectionBinding("Calc"));
        var twoHost = new Panel { Children = { two } };
        // The inner two-variable block also binds Calc.IsTwoVar, so it appears only when both this
        // host's IsTwoVar and Calc's are true.
        twoHost.Bind(IsVisibleProperty, new ReflectionBinding("IsTwoVar"));
        stack.Children.Add(twoHost);

        var regression = new StackPanel { Spacing = 12 };
        regression.Bind(IsVisibleProperty, new ReflectionBinding("IsRegression"));
        // One chip per item in RegressionChips, labelled by the item's Label and running
        // SelectRegressionCommand with the item itself.
        regression.Children.Add(Chips("RegressionChips", "Label", "SelectRegressionCommand"));
        var formula = Text(null, 18, "brush.ink");
        formula.Bind(TextBlock.TextProperty, new ReflectionBinding("RegressionFormula"));
        regression.Children.Add(formula);
        regression.Children.Add(Cells("RegressionCells"));
        regression.Children.Add(ErrorText("RegressionError"));
        stack.Children.Add(regression);
        return stack;
    }

    // ---- Graph: the graph type, the lists and the plot (with the chosen fit on a scatter).
    private static Control GraphPane()
    {
        // Rows run in order: graph-type chips, list pickers, note, then the plot in the star row.
        // Inside the pane's ScrollViewer the height is not bounded, so MinHeight here and the
        // plot's own MinHeight of 320 set the room the plot gets.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"), MinHeight = 460 };
        var chips = Chips("GraphTypes", "Label", "SelectGraphTypeCommand");
        grid.Children.Add(chips);
        var lists = ListChoice();
        lists.Margin = new Thickness(0, 10);
        Grid.SetRow(lists, 1);
        grid.Children.Add(lists);
        var note = Text(null, 12, "brush.ink.dim");
        note.Bind(TextBlock.TextProperty, new ReflectionBinding("GraphNote"));
        Grid.SetRow(note, 2);
        grid.Children.Add(note);
        var plot = Plot();
        Grid.SetRow(plot, 3);
        grid.Children.Add(plot);
        return grid;
    }

    // ---- Test and Interval: the same shape over StatInferenceViewModel.
    private static Control InferencePane(string path)
    {
        var stack = new StackPanel { Spacing = 12, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
        // The whole pane binds to the given path, so Types, SelectedType, Fields, Heading, Figures
        // and ErrorCode all resolve on that object.
        stack.Bind(DataContextProperty, new ReflectionBinding(path));
        var types = new ComboBox { MinWidth = 260, ItemTemplate = new FuncDataTemplate<StatInferenceType>((_, _) => Bound(new TextBlock(), "Name")) };
        types.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Types"));
        // Two-way, so picking a type in the combo writes SelectedType back to the inference
        // object.
        types.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("SelectedType") { Mode = BindingMode.TwoWay });
        stack.Children.Add(types);
        stack.Children.Add(Fields("Fields"));
        var heading = Text(null, 15, "brush.ink");
        heading.FontWeight = FontWeight.Bold;
        heading.Bind(TextBlock.TextProperty, new ReflectionBinding("Heading"));
        stack.Children.Add(heading);
        stack.Children.Add(Cells("Figures"));
        stack.Children.Add(ErrorText("ErrorCode"));
        return stack;
    }

    // ---- Dist: the distribution, the form, its fields, the result and the curve.
    private static Control DistPane()
    {
        // Fixed 180 and 300 columns hold the distribution list and the inputs; the plot takes what
        // is left.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("180,300,*"), MinHeight = 460 };
        grid.Bind(DataContextProperty, new ReflectionBinding("Dist"));
        var chips = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<DistChip>((_, _) =>
            {
                var button = new Button();
                button.Classes.Add("stat-distitem");
                button.BindClass("on", new ReflectionBinding("IsSelected"), null);
                button.Bind(ContentControl.ContentProperty, new ReflectionBinding("Name"));
                // Ancestor finds the enclosing ItemsControl and uses its DataContext (Dist),
                // because each button's own DataContext is a DistChip; the empty binding passes
                // that chip as the parameter.
                button.Bind(Button.CommandProperty, Ancestor("SelectDistributionCommand"));
                button.Bind(Button.CommandParameterProperty, new ReflectionBinding());
                return button;
            }),
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Distributions"));
        grid.Children.Add(chips);

        var inputs = new StackPanel { Spacing = 12, Margin = new Thickness(16, 0) };
        Grid.SetColumn(inputs, 1);
        var forms = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The PD and CD labels are used as written; only Inverse goes through StringTranslate.Tr.
        forms.Children.Add(Choice("stat-seg", "PD", "IsPd", "SelectFormValueCommand", DistForm.Pd));
        forms.Children.Add(Choice("stat-seg", "CD", "IsCd", "SelectFormValueCommand", DistForm.Cd));
        forms.Children.Add(Choice("stat-seg", StringTranslate.Tr("Inverse"), "IsInverse", "SelectFormValueCommand", DistForm.Inverse));
        inputs.Children.Add(forms);
        inputs.Children.Add(Fields("Fields"));
        var label = new TextBlock();
        label.Classes.Add("stat-lab");
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("ResultLabel"));
        inputs.Children.Add(label);
        var value = new TextBlock();
        value.Classes.Add("stat-val");
        value.Classes.Add("accent");
        value.Bind(TextBlock.TextProperty, new ReflectionBinding("ResultText"));
        inputs.Children.Add(value);
        inputs.Children.Add(ErrorText("ErrorCode"));
        grid.Children.Add(inputs);

        var plot = Plot();
        Grid.SetColumn(plot, 2);
        grid.Children.Add(plot);
        return grid;
    }

    // ---- Pieces.
    private static StatPlot Plot()
    {
        var plot = new StatPlot { MinHeight = 320 };
        // "Plot" resolves on whatever DataContext the plot has: the surface in GraphPane, Dist in
        // DistPane.
        plot.Bind(StatPlot.PlotProperty, new ReflectionBinding("Plot"));
        Bind(plot, StatPlot.InkBrushProperty, "brush.ink");
        Bind(plot, StatPlot.InkDimBrushProperty, "brush.ink.dim");
        Bind(plot, StatPlot.LineBrushProperty, "brush.line");
        Bind(plot, StatPlot.AccentBrushProperty, "brush.accent");
        Bind(plot, StatPlot.AccentSoftBrushProperty, "brush.accent.soft");
        Bind(plot, StatPlot.SurfaceBrushProperty, "brush.paper");
        return plot;
    }

    /// <summary>The X and Y list pickers.</summary>
    private static StackPanel ListChoice()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each pair adds a label and then a picker: X binds XColumn and Y binds YColumn, both
        // choosing from Columns.
        foreach (var (label, path) in new[] { ("X", "XColumn"), ("Y", "YColumn") })
        {
            var text = Text(label, 13, "brush.ink.dim");
            text.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(text);
            row.Children.Add(ColumnPicker(path, "Columns"));
        }
        return row;
    }

    private static ComboBox ColumnPicker(string selectedPath, string columnsPath)
    {
        var box = new ComboBox { MinWidth = 80, ItemTemplate = new FuncDataTemplate<StatColumn>((_, _) => Bound(new TextBlock(), "Name")) };
        box.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding(columnsPath));
        // Two-way, so a choice in the combo is written back to the selected-column property.
        box.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new ReflectionBinding(selectedPath) { Mode = BindingMode.TwoWay });
        return box;
    }

    /// <summary>StatField rows: the label, then a list picker or a number box.</summary>
    private static ItemsControl Fields(string path)
    {
        var fields = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<StatField>((_, _) =>
            {
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,140"), Margin = new Thickness(0, 0, 0, 8) };
                var label = Text(null, 13, "brush.ink.dim");
                label.FontStyle = FontStyle.Italic;
                label.VerticalAlignment = VerticalAlignment.Center;
                label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
                grid.Children.Add(label);
                // Each row puts both a column picker and a number box in column 1; IsList and
                // IsScalar on the StatField decide which of them shows.
                var picker = ColumnPicker("SelectedColumn", "Columns");
                picker.Bind(IsVisibleProperty, new ReflectionBinding("IsList"));
                Grid.SetColumn(picker, 1);
                grid.Children.Add(picker);
                var input = new TextBox { TextAlignment = TextAlignment.Right };
                input.Classes.Add("app-input");
                // The box gets the "error" class while the field's Highlight is true.
                input.BindClass("error", new ReflectionBinding("Highlight"), null);
                input.Bind(TextBox.TextProperty, new ReflectionBinding("ValueText") { Mode = BindingMode.TwoWay });
                input.Bind(IsVisibleProperty, new ReflectionBinding("IsScalar"));
                Grid.SetColumn(input, 1);
                grid.Children.Add(input);
                return grid;
            }),
        };
        fields.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding(path));
        return fields;
    }

    /// <summary>StatCell tiles: label over value, accent and negative colours by class.</summary>
    private static ItemsControl Cells(string path)
    {
        var cells = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<StatCell>((_, _) =>
            {
                var stack = new StackPanel { Width = 116, Margin = new Thickness(0, 0, 8, 10) };
                var label = new TextBlock();
                label.Classes.Add("stat-lab");
                label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
                stack.Children.Add(label);
                var value = new TextBlock();
                value.Classes.Add("stat-val");
                // The accent and neg classes are bound independently, so one value can carry both.
                value.BindClass("accent", new ReflectionBinding("Accent"), null);
                value.BindClass("neg", new ReflectionBinding("Negative"), null);
                value.Bind(TextBlock.TextProperty, new ReflectionBinding("Value"));
                stack.Children.Add(value);
                return stack;
            }),
        };
        cells.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding(path));
        return cells;
    }

    /// <summary>Selectable chips over an item list, each running the surface's command with itself.</summary>
    private static ItemsControl Chips(string path, string labelPath, string command)
    {
        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<object>((_, _) =>
            {
                var button = new Button { Margin = new Thickness(0, 0, 6, 6) };
                button.Classes.Add("stat-chip");
                button.BindClass("on", new ReflectionBinding("IsSelected"), null);
                button.Bind(ContentControl.ContentProperty, new ReflectionBinding(labelPath));
                button.Bind(Button.CommandProperty, Ancestor(command));
                // An empty-path binding passes the item itself as the command parameter.
                button.Bind(Button.CommandParameterProperty, new ReflectionBinding());
                return button;
            }),
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding(path));
        return chips;
    }

    private static Button Choice(string style, string label, string flag, string command, object parameter)
    {
        // The parameter is fixed when the button is built; only the command and the "on" flag are
        // bound, and both resolve on the DataContext the button sits in.
        var button = new Button { Content = label, CommandParameter = parameter };
        button.Classes.Add(style);
        button.BindClass("on", new ReflectionBinding(flag), null);
        button.Bind(Button.CommandProperty, new ReflectionBinding(command));
        return button;
    }

    /// <summary>A command of the items control's own DataContext (the view model), from inside an item.</summary>
    private static ReflectionBinding Ancestor(string command) => new("DataContext." + command)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
    };

    private static TextBlock Section(string text)
    {
        // A bold, 11-size, dim label placed above a group of cells.
        var label = Text(text, 11, "brush.ink.dim");
        label.FontWeight = FontWeight.Bold;
        return label;
    }

    private static TextBlock ErrorText(string path)
    {
        // Error text wraps; it stays blank while the bound message is null.
        var error = Text(null, 12, "brush.semantic.negative");
        error.TextWrapping = TextWrapping.Wrap;
        error.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
        return error;
    }

    /// <summary>
    /// Passing null leaves the text empty for callers that bind TextProperty afterwards.
    /// </summary>
    private static TextBlock Text(string? text, double size, string brush)
    {
        var block = new TextBlock { Text = text, FontSize = size };
        // Every block made here gets its font family from the font.ui resource.
        Bind(block, TextBlock.FontFamilyProperty, "font.ui");
        Bind(block, TextBlock.ForegroundProperty, brush);
        return block;
    }

    private static Control Bound(TextBlock block, string path)
    {
        block.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
        return block;
    }

    /// <summary>
    /// Binds the property to the resource looked up from this control, so the value updates
    /// whenever the resource found under that key changes.
    /// </summary>
    private static void Bind(Control control, AvaloniaProperty property, string key)
        => control.Bind(property, control.GetResourceObservable(key));
}
