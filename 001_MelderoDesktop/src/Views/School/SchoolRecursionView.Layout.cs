/*
 * Builds the recursion screen in code and sets it as the view's content. It also defines
 * RecursionPlot, the control that draws its chart. The left column lists the sequences with add,
 * Calculate, the term count and the training switch, then the value table and the training steps.
 * The right column holds the Graph/Cobweb choice, the plot, the verdict cards, the
 * explicit-formula constants, the working and the examples. RecursionPlot redraws whenever its
 * Data changes: it scales every point into the control's bounds and draws axes and lines, plus
 * dots for each term in Graph mode.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.School.Recursion;
using static Meldero.Desktop.Views.School.SchoolLayout;

namespace Meldero.Desktop.Views.School;

/// <summary>
/// The Recursion surface's main layout: the sequence cards and the examples, the table (headers and
/// selectable rows), each term worked out, and beside them the Graph/Cobweb plot, the verdicts, the
/// explicit formula's constants and the working.
/// </summary>
public partial class SchoolRecursionView
{
    /// <summary>
    /// Registers the value-cell template under "valueCell" before building the rest. It then fills
    /// the two stacks, puts them in a "*,24,*" grid (two equal columns around a 24-wide gutter) and
    /// wraps that grid in a ScrollViewer as the content.
    /// </summary>
    private void InitializeComponent()
    {
        IServiceProvider? services = null;
        Resources["valueCell"] = RecursionViewClosure.BuildCellTemplate();

        var left = new StackPanel { Spacing = 12 };
        left.Children.Add(List("Sequences", () => RecursionViewClosure.BuildViewTree(services!)).With(l => l.Margin = new Thickness(0, 0, 0, 4)));
        var add = new Button { Content = "+ " + "Add a sequence".Tr() };
        add.Classes.Add("rec-add");
        add.Bind(Button.CommandProperty, new ReflectionBinding("AddSequenceCommand"));
        add.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanAddSequence"));
        var calculate = new Button { Content = "Calculate".Tr(), MinWidth = 110, HorizontalContentAlignment = HorizontalAlignment.Center };
        calculate.Classes.Add("accent");
        calculate.Bind(Button.CommandProperty, new ReflectionBinding("CalculateCommand"));
        var terms = Field("TermCount", "terms".Tr());
        terms.MinWidth = 70;
        var training = new ToggleSwitch { OnContent = "Training".Tr(), OffContent = "Training".Tr() };
        training.Bind(ToggleSwitch.IsCheckedProperty, new ReflectionBinding("IsTraining") { Mode = BindingMode.TwoWay });
        left.Children.Add(Row(calculate, new TextBlock { Text = "terms".Tr(), VerticalAlignment = VerticalAlignment.Center }, terms, add, training));

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        error.Bind(TextBlock.TextProperty, new ReflectionBinding("Error"));
        error.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasError"));
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("brush.semantic.negative"));
        left.Children.Add(error);

        var heading = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        heading.Bind(TextBlock.TextProperty, new ReflectionBinding("IsTraining") { Converter = RecursionConverters.TrainingTitle });
        left.Children.Add(heading);
        var header = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)RecursionViewClosure.BuildItemsPanel(services!)),
            ItemTemplate = RecursionViewClosure.BuildTokenTemplate(),
        };
        header.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("HeaderCells"));
        var headerRow = new Grid { ColumnDefinitions = new ColumnDefinitions("2,56,*") };
        Grid.SetColumn(header, 2);
        headerRow.Children.Add(header);
        left.Children.Add(headerRow);
        var rows = new ItemsControl { ItemTemplate = RecursionViewClosure.BuildRowTemplate() };
        rows.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Rows"));
        left.Children.Add(rows);

        var steps = new ItemsControl { ItemTemplate = (IDataTemplate)RecursionViewClosure.BuildRecursionTemplate(services!) };
        steps.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Steps"));
        steps.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsTraining"));
        left.Children.Add(steps);

        var right = new StackPanel { Spacing = 10 };
        right.Children.Add(Row(
            Choice("Graph".Tr(), "SelectVisualCommand", RecursionVisualMode.Graph, "IsGraph"),
            Choice("Cobweb".Tr(), "SelectVisualCommand", RecursionVisualMode.Cobweb, "IsCobweb")));
        var plot = new RecursionPlot { Height = 280 };
        plot.Bind(RecursionPlot.DataProperty, new ReflectionBinding("Plot"));
        right.Children.Add(new Border { Child = plot, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11), ClipToBounds = true }
            .With(b => { b.Bind(Border.BorderBrushProperty, b.GetResourceObservable("brush.line")); b.Bind(Border.BackgroundProperty, b.GetResourceObservable("brush.screen")); }));
        var verdicts = new ItemsControl { ItemTemplate = (IDataTemplate)RecursionViewClosure.BuildStepTemplate(services!) };
        verdicts.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Verdicts"));
        right.Children.Add(verdicts);
        right.Children.Add(Heading("Explicit formula".Tr(), "VarRows.Count"));
        right.Children.Add(List("VarRows", () => RecursionViewClosure.BuildRootView(services!)));
        right.Children.Add(Heading("Working".Tr(), "Working.Count"));
        var working = new ItemsControl { ItemTemplate = (IDataTemplate)RecursionViewClosure.BuildItemTemplate(services!) };
        working.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Working"));
        right.Children.Add(working);
        right.Children.Add(Heading("Examples".Tr(), "Examples.Count"));
        right.Children.Add(List("Examples", () => RecursionViewClosure.BuildExampleButton(services!)));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,24,*"), Margin = new Thickness(28, 22) };
        grid.Children.Add(left);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        Content = new ScrollViewer { Content = grid };
    }

    private partial class RecursionViewClosure
    {
        /// <summary>One verdict: the sequence's tag, the headline (converges to L, diverges, oscillates) and why.</summary>
        public static object BuildVerdictPanel(IServiceProvider serviceProvider)
        {
            var card = new Border { Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(14, 10), CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1) };
            card.Classes.Add("rec-verdict");
            // The card gets the rec-verdict-limit class only while IsConverged is true.
            card.BindClass("rec-verdict-limit", new ReflectionBinding("IsConverged"), null);
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("brush.line"));
            var tag = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 13, Width = 28 };
            tag.Bind(TextBlock.TextProperty, new ReflectionBinding("Tag"));
            var headline = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 14 };
            headline.Bind(TextBlock.TextProperty, new ReflectionBinding("Headline"));
            // The headline is hidden when HasHeadline is false, leaving only the explanation
            // beside the tag.
            headline.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasHeadline"));
            headline.Bind(TextBlock.ForegroundProperty, headline.GetResourceObservable("brush.accent"));
            var explanation = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
            explanation.Bind(TextBlock.TextProperty, new ReflectionBinding("Explanation"));
            explanation.Bind(TextBlock.ForegroundProperty, explanation.GetResourceObservable("brush.ink.dim"));
            // The tag has a fixed width of 28, so the headlines and explanations of all cards
            // start at the same place.
            card.Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { tag, new StackPanel { Spacing = 3, Children = { headline, explanation } } } };
            return card;
        }
    }
}

/// <summary>Draws the recursion's terms against n (Graph), or y = f(x), y = x and the cobweb path (Cobweb).</summary>
public sealed class RecursionPlot : Control
{
    /// <summary>
    /// Styled property holding what to draw. Null draws nothing.
    /// </summary>
    public static readonly StyledProperty<RecursionPlotData?> DataProperty =
        AvaloniaProperty.Register<RecursionPlot, RecursionPlotData?>(nameof(Data));

    /// <summary>
    /// Three colours. Graph-mode series cycle through them by index, so the fourth series reuses
    /// the first colour.
    /// </summary>
    private static readonly IBrush[] Hues = [new SolidColorBrush(Color.Parse("#C8553D")), new SolidColorBrush(Color.Parse("#2F6FB5")), new SolidColorBrush(Color.Parse("#2A9D8F"))];

    /// <summary>
    /// Makes any change to Data invalidate the visual, so the plot redraws.
    /// </summary>
    static RecursionPlot() => AffectsRender<RecursionPlot>(DataProperty);

    public RecursionPlotData? Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var data = Data;
        var ink = new Pen(new SolidColorBrush(Color.Parse("#66000000")), 1);
        if (data is null)
            return;
        // A non-empty Note replaces the whole plot with that text at the top left.
        if (data.Note.Length > 0)
        {
            context.DrawText(new FormattedText(data.Note, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 13, Brushes.Gray), new Point(16, 16));
            return;
        }
        // Every point from the series, the curve and the cobweb is pooled so that one set of
        // bounds fits them all.
        var points = data.Series.SelectMany(s => s).Concat(data.Curve).Concat(data.Cobweb).ToList();
        if (points.Count == 0)
            return;
        // The y range is always stretched to include 0, so the x-axis stays in view. For example,
        // y values from 2 to 5 give y0 = 0 and y1 = 5.
        double x0 = points.Min(p => p.X), x1 = points.Max(p => p.X), y0 = Math.Min(0, points.Min(p => p.Y)), y1 = Math.Max(0, points.Max(p => p.Y));
        if (data.IsCobweb)
            (x0, x1, y0, y1) = (Math.Min(x0, y0), Math.Max(x1, y1), Math.Min(x0, y0), Math.Max(x1, y1));
        // A range of zero width, such as a single point, is widened to 1 so the scaling below
        // never divides by zero.
        if (x1 - x0 < 1e-12) x1 = x0 + 1;
        if (y1 - y0 < 1e-12) y1 = y0 + 1;
        const double pad = 24;
        double w = Bounds.Width - 2 * pad, h = Bounds.Height - 2 * pad;
        // Maps a data point to pixels inside a 24-wide border, with y flipped so larger values are
        // higher. With x0 = 0, x1 = 4 and w = 200, x = 1 lands at 24 + 50 = 74.
        Point At((double X, double Y) p) => new(pad + (p.X - x0) / (x1 - x0) * w, pad + h - (p.Y - y0) / (y1 - y0) * h);

        context.DrawLine(ink, At((x0, 0)), At((x1, 0)));
        // The y-axis is drawn at x = 0, clamped into [x0, x1]. For x from 1 to 10 it sits at the
        // left edge (1); for x from −5 to −1 it sits at the right edge (−1).
        context.DrawLine(ink, At((Math.Max(x0, Math.Min(0, x1)), y0)), At((Math.Max(x0, Math.Min(0, x1)), y1)));
        if (data.IsCobweb)
        {
            // Dashed y = x diagonal, with f drawn in the second colour and the cobweb path in the
            // first.
            context.DrawLine(new Pen(Brushes.Gray, 1, DashStyle.Dash), At((x0, x0)), At((x1, x1)));
            Polyline(context, new Pen(Hues[1], 2), data.Curve.Select(At).ToList());
            Polyline(context, new Pen(Hues[0], 1.5), data.Cobweb.Select(At).ToList());
            return;
        }
        // Graph mode: each series becomes a polyline with a dot of radius 3.5 at every term.
        for (var i = 0; i < data.Series.Count; i++)
        {
            var pts = data.Series[i].Select(At).ToList();
            Polyline(context, new Pen(Hues[i % Hues.Length], 1.5), pts);
            foreach (var p in pts)
                context.DrawEllipse(Hues[i % Hues.Length], null, p, 3.5, 3.5);
        }
    }

    /// <summary>
    /// Joins consecutive points with straight segments, so a list of fewer than two points draws
    /// nothing.
    /// </summary>
    private static void Polyline(DrawingContext context, Pen pen, IReadOnlyList<Point> points)
    {
        for (var i = 1; i < points.Count; i++)
            context.DrawLine(pen, points[i - 1], points[i]);
    }
}
