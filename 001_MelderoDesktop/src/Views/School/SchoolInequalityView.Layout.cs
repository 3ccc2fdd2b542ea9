/*
 * Lays out the inequality solver screen in code rather than XAML and sets it as the view's
 * content. A wide left column holds the mode choices, the input boxes, Solve, the error, the
 * answer, the critical-value chips and the sign charts. A narrower right column holds the
 * notation, variable and working lists. Every control binds by path to the view's data context,
 * and templates come from the XamlClosure_54 and TemplateBuilders helpers, each given the same
 * serviceProvider. Styles for the classes those templates set are added to the view before the
 * layout is assigned.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.School.Inequality;
using static Meldero.Desktop.Views.School.SchoolLayout;

namespace Meldero.Desktop.Views.School;

/// <summary>
/// The Inequality surface's main layout: the seven modes, the inequality (and the compound's second
/// one with AND/OR), Solve, then the answer, the sign charts, the critical chips, the notation rows,
/// variables and working in the view's templates.
/// </summary>
public partial class SchoolInequalityView
{
    /// <summary>
    /// Builds the left and right stacks, places them in a three-column grid, registers the chip and
    /// sign-chart styles on the view, and finally wraps the grid in a scroll viewer as the view's
    /// content.
    /// </summary>
    private static void PopulateCore(IServiceProvider serviceProvider, SchoolInequalityView view)
    {
        var left = new StackPanel { Spacing = 12 };
        // The seven modes are split over two rows, four then three. Each Choice is given a label,
        // the shared SelectModeCommand, that mode's value and the flag path that marks it as
        // chosen.
        left.Children.Add(Row(
            Choice("Linear".Tr(), "SelectModeCommand", InequalityMode.Linear, "IsLinear"),
            Choice("Quadratic".Tr(), "SelectModeCommand", InequalityMode.Quadratic, "IsQuadratic"),
            Choice("Polynomial".Tr(), "SelectModeCommand", InequalityMode.Polynomial, "IsPolynomial"),
            Choice("Rational".Tr(), "SelectModeCommand", InequalityMode.Rational, "IsRational")));
        left.Children.Add(Row(
            Choice("Absolute".Tr(), "SelectModeCommand", InequalityMode.Absolute, "IsAbsolute"),
            Choice("Compound".Tr(), "SelectModeCommand", InequalityMode.Compound, "IsCompound"),
            Choice("Numeric".Tr(), "SelectModeCommand", InequalityMode.Numeric, "IsNumeric")));

        var input = new TextBox { FontSize = 18 };
        // Two-way, so what the user types is written back to Input.
        input.Bind(TextBox.TextProperty, new ReflectionBinding("Input") { Mode = BindingMode.TwoWay });
        left.Children.Add(input);
        // AND and OR send a CompoundJoin value to SelectJoinCommand. The flags IsAnd and IsOr mark
        // which one is chosen.
        var join = Row(Choice("AND", "SelectJoinCommand", CompoundJoin.And, "IsAnd"), Choice("OR", "SelectJoinCommand", CompoundJoin.Or, "IsOr"));
        var second = new TextBox { FontSize = 18 };
        second.Bind(TextBox.TextProperty, new ReflectionBinding("SecondInput") { Mode = BindingMode.TwoWay });
        var compound = new StackPanel { Spacing = 8, Children = { join, second } };
        // The join choice and the second inequality box appear only while the compound mode is
        // selected.
        compound.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsCompound"));
        left.Children.Add(compound);
        var range = Row(Field("RangeLow", "from".Tr()), Field("RangeHigh", "to".Tr()));
        // The low and high bounds are shown only in Numeric mode.
        range.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsNumeric"));
        left.Children.Add(range);

        var solve = new Button { Content = "Solve".Tr(), MinWidth = 110, HorizontalContentAlignment = HorizontalAlignment.Center };
        solve.Classes.Add("accent");
        solve.Bind(Button.CommandProperty, new ReflectionBinding("SolveCommand"));
        // Solve shares a row with the UK/US notation choice, which sends a NotationRegion to
        // SelectRegionCommand.
        left.Children.Add(Row(solve, Choice("UK", "SelectRegionCommand", NotationRegion.Uk, "IsUk"), Choice("US", "SelectRegionCommand", NotationRegion.Us, "IsUs")));

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        error.Bind(TextBlock.TextProperty, new ReflectionBinding("Error"));
        // The error line takes no space unless HasError is true. Its colour comes from the
        // negative semantic brush resource.
        error.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasError"));
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("brush.semantic.negative"));
        left.Children.Add(error);

        var answer = new TextBlock { FontSize = 26, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        // The solution shown in large accent-coloured text under the error line.
        answer.Bind(TextBlock.TextProperty, new ReflectionBinding("SolutionText"));
        answer.Bind(TextBlock.ForegroundProperty, answer.GetResourceObservable("brush.accent"));
        left.Children.Add(answer);

        var chips = new ItemsControl
        {
            ItemTemplate = (IDataTemplate)XamlClosure_54.BuildCriticalChipTemplate(serviceProvider),
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)TemplateBuilders.BuildHorizontalStackPanel(serviceProvider)),
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("CriticalChips"));
        left.Children.Add(chips);

        // Each heading is given the count path of its list, next to the title.
        left.Children.Add(Heading("Sign chart".Tr(), "SignCharts.Count"));
        // Each sign chart is built by Chart below, with the same service provider.
        left.Children.Add(List("SignCharts", () => Chart(serviceProvider)));

        var right = new StackPanel { Spacing = 10 };
        right.Children.Add(Heading("Notation".Tr(), "NotationRows.Count"));
        right.Children.Add(Templated("NotationRows", XamlClosure_54.BuildInequalityTemplate(serviceProvider)));
        right.Children.Add(Heading("Variables".Tr(), "Variables.Count"));
        right.Children.Add(Templated("Variables", XamlClosure_54.BuildVariableTemplate(serviceProvider)));
        right.Children.Add(Heading("Working".Tr(), "Working.Count"));
        right.Children.Add(Templated("Working", XamlClosure_54.BuildTemplateRoot(serviceProvider)));

        // "3*,24,2*": an empty 24-wide gutter splits the rest 3:2. At a width of 1000, the margins
        // leave 944; removing the gutter leaves 920, so the left column gets 552 and the right
        // 368.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("3*,24,2*"), Margin = new Thickness(28, 22) };
        grid.Children.Add(left);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        // The classes the builders set (iq-critchip, iq-sc-cell, iq-sc-head) have no style sheet of their own.
        var soft = new SolidColorBrush(Color.Parse("#33C8553D"));
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("iq-critchip")) { Setters = { new Setter(Border.PaddingProperty, new Thickness(9, 3)), new Setter(Border.CornerRadiusProperty, new CornerRadius(8)), new Setter(Border.BackgroundProperty, soft) } });
        // A chip that also has "pole" drops the fill and shows a 1-pixel outline instead.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("iq-critchip").Class("pole")) { Setters = { new Setter(Border.BackgroundProperty, Brushes.Transparent), new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.Parse("#C8553D"))), new Setter(Border.BorderThicknessProperty, new Thickness(1)) } });
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("iq-sc-cell")) { Setters = { new Setter(Border.PaddingProperty, new Thickness(8, 4)), new Setter(Border.MarginProperty, new Thickness(0, 1)) } });
        // Cells with "sat" get the soft fill. Other cells keep only their padding and spacing.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("iq-sc-cell").Class("sat")) { Setters = { new Setter(Border.BackgroundProperty, soft) } });
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("iq-sc-label")) { Setters = { new Setter(Border.PaddingProperty, new Thickness(0, 4)) } });
        // Horizontal scrolling is Auto, so wide sign charts can scroll sideways instead of being
        // clipped.
        view.Content = new ScrollViewer { Content = grid, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
    }

    /// <summary>One sign chart: its inequality, the interval headers over the sign rows.</summary>
    private static Control Chart(IServiceProvider serviceProvider)
    {
        // The chart's title, above its interval headers and sign rows.
        var title = new TextBlock { FontSize = 12, Margin = new Thickness(0, 4) };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
        var header = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)TemplateBuilders.BuildHorizontalStackPanelAlt(serviceProvider)),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => new Border { Width = 110, Child = (Control)TemplateBuilders.BuildHeaderBorder(serviceProvider) }),
            Margin = new Thickness(130, 0, 0, 4),
        };
        header.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Header"));
        // Each sign row is built by TemplateBuilders.BuildInequalityRow and binds to the chart's
        // Rows.
        var rows = new ItemsControl { ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)TemplateBuilders.BuildInequalityRow(serviceProvider)) };
        rows.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Rows"));
        return new StackPanel { Margin = new Thickness(0, 0, 0, 12), Children = { title, header, rows } };
    }

    /// <summary>
    /// An items list bound to path whose items use template. The object is cast to IDataTemplate,
    /// so anything else passed here throws when the list is built.
    /// </summary>
    private static ItemsControl Templated(string path, object template)
    {
        var list = new ItemsControl { ItemTemplate = (IDataTemplate)template };
        list.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding(path));
        return list;
    }
}
