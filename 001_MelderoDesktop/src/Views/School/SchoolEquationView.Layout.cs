/*
 * Rebuilds the Equation page in code around the system editors that the markup loads, and supplies
 * the builders for root cards and the coefficient grid. BuildLayout returns two equal columns
 * inside a scroll viewer: inputs, Solve and steps on the left, results on the right. Each section
 * is bound by property name to the view model and shows only while its flag or count allows.
 * SchoolLayout holds the shared pieces used by these code-built School pages: rows, choice
 * buttons, fields, headings gated by a count, item lists and label–value rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.School.Equation;
using static Meldero.Desktop.Views.School.SchoolLayout;

namespace Meldero.Desktop.Views.School;

/// <summary>
/// The Equation surface's main layout: the tabs and entry above the system's editors (from the
/// .axaml), the Solve row, then the results in the builders' templates: verdict, discriminant
/// chips, roots, numeric cards, iteration table, steps, checks, variables and working.
/// </summary>
public partial class SchoolEquationView
{
    /// <summary>
    /// Loading must come first, because the editors are the markup's content. That content is set
    /// to null before the new layout wraps it, since a control can sit under only one parent at a
    /// time.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        var editors = (Control)Content!;
        Content = null;
        Content = BuildLayout(editors);
    }

    /// <summary>
    /// Static, so it touches the view only through bindings, which resolve against whatever
    /// DataContext the view passes down.
    /// </summary>
    private static Control BuildLayout(Control editors)
    {
        IServiceProvider? services = null;
        var left = new StackPanel { Spacing = 12 };
        // The four tab buttons all call SelectTabCommand with their EquationTab value, and the
        // matching Is… property lights the current one.
        var tabs = Row(
            Choice("Linear".Tr(), "SelectTabCommand", EquationTab.Linear, "IsLinear"),
            Choice("Quadratic".Tr(), "SelectTabCommand", EquationTab.Quadratic, "IsQuadratic"),
            Choice("Polynomial".Tr(), "SelectTabCommand", EquationTab.Polynomial, "IsPolynomial"),
            Choice("Numeric".Tr(), "SelectTabCommand", EquationTab.Numeric, "IsNumeric"));
        left.Children.Add(tabs);

        // The unknown-count choices are given no path, so they never take the "accent" class.
        var linearOptions = Row(
            Choice("Type".Tr(), "SelectEntryModeCommand", EquationEntryMode.Type, "UseSurdLeft"),
            Choice("Grid".Tr(), "SelectEntryModeCommand", EquationEntryMode.Grid, "IsGridEntry"),
            Choice("2 unknowns".Tr(), "SetUnknownsCommand", 2, null),
            Choice("3 unknowns".Tr(), "SetUnknownsCommand", 3, null));
        // Entry mode and the unknown count matter only for linear systems, so this row hides on
        // the other tabs.
        linearOptions.Bind(IsVisibleProperty, new ReflectionBinding("IsLinear"));
        left.Children.Add(linearOptions);
        left.Children.Add(editors);

        var equation = new TextBox { FontSize = 18, Name = "EquationInput" };
        equation.Bind(TextBox.TextProperty, new ReflectionBinding("EquationText") { Mode = BindingMode.TwoWay });
        equation.Bind(IsVisibleProperty, new ReflectionBinding("IsSingleEquation"));
        left.Children.Add(equation);

        var low = Field("RangeLow", "from".Tr());
        var high = Field("RangeHigh", "to".Tr());
        var range = Row(low, high);
        // The from/to boxes appear only in manual range mode, which the second scan button
        // selects.
        range.Bind(IsVisibleProperty, new ReflectionBinding("IsManualRange"));
        var numeric = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Row(Choice("Auto scan −10..10".Tr(), "SelectScanModeCommand", NumericScanMode.Auto, "IsAutoScan"),
                    Choice("Range".Tr(), "SelectScanModeCommand", NumericScanMode.Manual, "IsManualRange")),
                range,
                Field("Guess", "Newton from a guess (optional)".Tr()),
            },
        };
        // The whole numeric block hides unless IsNumeric holds: the scan choice, the range and the
        // Newton guess.
        numeric.Bind(IsVisibleProperty, new ReflectionBinding("IsNumeric"));
        left.Children.Add(numeric);

        var solve = new Button { Content = "Solve".Tr(), Name = "SolveButton", MinWidth = 110, HorizontalContentAlignment = HorizontalAlignment.Center };
        solve.Classes.Add("accent");
        solve.Bind(Button.CommandProperty, new ReflectionBinding("SolveCommand"));
        var toggle = new Button { Content = "S⇔D" };
        toggle.Bind(Button.CommandProperty, new ReflectionBinding("ToggleDisplayCommand"));
        left.Children.Add(Row(solve, toggle));

        left.Children.Add(Heading("Steps".Tr(), "Steps.Count"));
        // Each step gets its own card from the builder, one per item.
        left.Children.Add(List("Steps", () => EquationViewBuilders.BuildStepCard(services!)));

        var right = new StackPanel { Spacing = 10 };
        // The verdict is one object, not a list, so a ContentControl shows it through a builder
        // template. It stays hidden while HasVerdict is false.
        var verdict = new ContentControl { ContentTemplate = new FuncDataTemplate<object>((_, _) => (Control)EquationViewBuilders.BuildEquationVerdictView(services!)) };
        verdict.Bind(ContentControl.ContentProperty, new ReflectionBinding("Verdict"));
        verdict.Bind(IsVisibleProperty, new ReflectionBinding("HasVerdict"));
        right.Children.Add(verdict);
        var chips = List("DiscriminantChips", () => EquationViewBuilders.BuildDiscriminantChip(services));
        // A horizontal panel lays the chips side by side instead of in the default vertical stack.
        chips.ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });
        right.Children.Add(chips);
        right.Children.Add(Heading("Roots".Tr(), "Roots.Count"));
        // Here the builder returns a whole data template, which is cast and used directly instead
        // of being wrapped by List.
        right.Children.Add(new ItemsControl { ItemTemplate = (IDataTemplate)EquationViewBuilders.BuildDataTemplate(services!) }
            .With(i => i.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Roots"))));
        right.Children.Add(List("NumericRoots", () => EquationViewBuilders.BuildViewTree(services!)));
        right.Children.Add(Heading("Iterations".Tr(), "IterationRows.Count"));
        right.Children.Add(List("IterationRows", () => EquationViewBuilders.BuildContent(services!)));
        right.Children.Add(Heading("Checks".Tr(), "Checks.Count"));
        right.Children.Add(List("Checks", () => EquationViewBuilders.BuildCheckRow(services)));
        right.Children.Add(Heading("Variables".Tr(), "Variables.Count"));
        // Variables and working use the same label–value row, at font sizes 14 and 11.
        right.Children.Add(List("Variables", () => LabelValue("Name", "Value", 14)));
        right.Children.Add(Heading("Working".Tr(), "Working.Count"));
        right.Children.Add(List("Working", () => LabelValue("Label", "Value", 11)));

        // Columns "*,24,*" give the two halves equal widths with a 24-wide gutter. The left stack
        // stays in column 0 by default, and the right stack goes to column 2.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,24,*"), Margin = new Thickness(28, 22) };
        grid.Children.Add(left);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        return new ScrollViewer { Content = grid };
    }

    private partial class EquationViewBuilders
    {
        /// <summary>One root row: its label, "=", and the value as a stacked fraction or text, the other form and the multiplicity badge.</summary>
        public static object Build_10(IServiceProvider serviceProvider)
        {
            var card = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(13), Padding = new Thickness(16, 14), Margin = new Thickness(0, 0, 0, 10) };
            BindResource(card, Border.BackgroundProperty, "brush.screen");
            BindResource(card, Border.BorderBrushProperty, "brush.line");
            // The columns hold the label, "=", an empty star spacer, then the values, so the
            // spacer pushes the values to the card's right edge.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
            card.Child = grid;
            var label = new Border { Child = new TextBlock().With(t => t.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"))), VerticalAlignment = VerticalAlignment.Center };
            label.Classes.Add("eq-rootlabel");
            grid.Children.Add(label);
            var equals = new TextBlock { Text = "=", FontSize = 18, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            BindResource(equals, TextBlock.ForegroundProperty, "brush.ink.dim");
            Grid.SetColumn(equals, 1);
            grid.Children.Add(equals);

            var values = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(values, 3);
            grid.Children.Add(values);
            var fraction = new StackPanel { Spacing = 1 };
            // A root shows either as a stacked fraction (numerator over a 2-high bar over
            // denominator) or as plain primary text, as ShowFraction and ShowPrimaryText decide.
            // The secondary text is always added after them.
            fraction.Bind(IsVisibleProperty, new ReflectionBinding("ShowFraction"));
            fraction.Children.Add(RootText("Numerator", "eq-root-val"));
            var bar = new Border { Height = 2, MinWidth = 34 };
            BindResource(bar, Border.BackgroundProperty, "brush.ink");
            fraction.Children.Add(bar);
            fraction.Children.Add(RootText("Denominator", "eq-root-val"));
            values.Children.Add(fraction);
            var primary = RootText("Primary", "eq-root-val");
            primary.Bind(IsVisibleProperty, new ReflectionBinding("ShowPrimaryText"));
            values.Children.Add(primary);
            values.Children.Add(RootText("Secondary", "eq-root-sub"));
            var badge = new Border { Child = new TextBlock().With(t => t.Bind(TextBlock.TextProperty, new ReflectionBinding("MultiplicityBadge"))) };
            badge.Classes.Add("eq-mult");
            // IsNotNull makes the badge text decide its own visibility, so a root whose badge is
            // null shows no badge.
            badge.Bind(IsVisibleProperty, new ReflectionBinding("MultiplicityBadge") { Converter = Avalonia.Data.Converters.ObjectConverters.IsNotNull });
            values.Children.Add(badge);
            return card;
        }

        /// <summary>The bracket's grid: one column per unknown plus the right-hand side.</summary>
        public static object BuildColumnsGrid(IServiceProvider serviceProvider)
        {
            // The column count follows LinearUnknowns through AugmentColumns, so changing the
            // number of unknowns reflows the cells. The uniform grid fills its equal-size cells
            // row by row.
            var grid = new Avalonia.Controls.Primitives.UniformGrid();
            grid.Bind(Avalonia.Controls.Primitives.UniformGrid.ColumnsProperty,
                new ReflectionBinding("LinearUnknowns") { Converter = EquationConverters.AugmentColumns });
            return grid;
        }

        /// <summary>An editable coefficient, marked "neg" while it holds a negative number.</summary>
        public static object BuildNegativeCell(IServiceProvider serviceProvider)
        {
            var cell = new TextBox { Margin = new Thickness(4) };
            cell.Classes.Add("eq-cell");
            cell.BindClass("neg", new ReflectionBinding("IsNegative"), null);
            cell.Bind(TextBox.TextProperty, new ReflectionBinding("Text") { Mode = BindingMode.TwoWay });
            return cell;
        }

        /// <summary>
        /// Every root text carries "neg" too, so a negative root is styled alike in the numerator,
        /// denominator, primary and secondary parts.
        /// </summary>
        private static TextBlock RootText(string path, string style)
        {
            var text = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            text.Classes.Add(style);
            text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
            text.BindClass("neg", new ReflectionBinding("IsNegative"), null);
            return text;
        }
    }
}

/// <summary>The small pieces the School surfaces' code-built layouts share.</summary>
internal static class SchoolLayout
{
    /// <summary>A count above zero: a section heading shows only over a list with rows.</summary>
    public static readonly Avalonia.Data.Converters.IValueConverter Positive =
        new Avalonia.Data.Converters.FuncValueConverter<int, bool>(n => n > 0);

    /// <summary>
    /// Lays the children side by side, 8 apart, in the order given.
    /// </summary>
    public static StackPanel Row(params Control[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.AddRange(children);
        return row;
    }

    /// <summary>A button that runs <paramref name="command"/> with <paramref name="parameter"/>, marked "on" while <paramref name="onPath"/> holds.</summary>
    public static Button Choice(string text, string command, object parameter, string? onPath)
    {
        var button = new Button { Content = text, CommandParameter = parameter };
        button.Bind(Button.CommandProperty, new ReflectionBinding(command));
        // Only a non-null path binds the highlight; without one the button is never marked.
        if (onPath is not null)
            button.BindClass("accent", new ReflectionBinding(onPath), null);
        return button;
    }

    public static Control Field(string path, string watermark)
    {
        var box = new TextBox { PlaceholderText = watermark, MinWidth = 120 };
        // TwoWay, so what is typed is written back to the view model.
        box.Bind(TextBox.TextProperty, new ReflectionBinding(path) { Mode = BindingMode.TwoWay });
        return box;
    }

    public static TextBlock Heading(string text, string countPath)
    {
        var heading = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) };
        // The colour is bound to the "brush.ink.dim" resource through an observable, so it updates
        // if that resource changes.
        heading.Bind(TextBlock.ForegroundProperty, heading.GetResourceObservable("brush.ink.dim"));
        // Visibility is the count at the path passed through Positive: a count of 0 hides the
        // heading, and 3 shows it.
        heading.Bind(Visual.IsVisibleProperty, new ReflectionBinding(countPath) { Converter = SchoolLayout.Positive });
        return heading;
    }

    public static ItemsControl List(string path, Func<object> build)
    {
        // The build function runs once per item, so every row gets its own control tree.
        var list = new ItemsControl { ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)build()) };
        list.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding(path));
        return list;
    }

    public static Control LabelValue(string labelPath, string valuePath, double size)
    {
        // The label fills the star column and the value sits in the Auto column after it, so the
        // values align at the right edge.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 3) };
        var label = new TextBlock { FontSize = size };
        label.Bind(TextBlock.TextProperty, new ReflectionBinding(labelPath));
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("brush.ink.dim"));
        var value = new TextBlock { FontSize = size };
        value.Bind(TextBlock.TextProperty, new ReflectionBinding(valuePath));
        value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("brush.ink"));
        Grid.SetColumn(value, 1);
        row.Children.Add(label);
        row.Children.Add(value);
        return row;
    }

    /// <summary>Applies <paramref name="set"/> to a new control inline and hands it back.</summary>
    public static T With<T>(this T control, Action<T> set)
    {
        set(control);
        // Returning the same instance lets a control be set up inside an expression, as in new
        // TextBlock().With(t => t.Bind(...)).
        return control;
    }
}
