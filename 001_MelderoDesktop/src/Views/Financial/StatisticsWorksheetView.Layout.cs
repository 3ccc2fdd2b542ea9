/*
 * Builds the Statistics worksheet in code, binding each control to the worksheet view model's
 * properties by name.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Financial;

namespace Meldero.Desktop.Views.Financial;

/// <summary>
/// The Statistics worksheet's layout, which has no .axaml: the x/y rows from the builders, add and
/// compute, and the result card, in the layout of the other worksheets.
/// </summary>
public partial class StatisticsWorksheetView
{
    /// <summary>
    /// Column 0 scrolls the inputs, column 1 is a 26-pixel gap, and the result card takes the rest.
    /// </summary>
    private void InitializeComponent()
    {
        // The builders only ask the localisation extension, which reads no service.
        IServiceProvider services = null!;
        var rows = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)XamlViewBuilders.BuildSpacedPanel(services)),
            ItemTemplate = new FuncDataTemplate<StatisticsRowViewModel>((_, _) => (Control)XamlViewBuilders.BuildStatisticsRow(services)),
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(StatisticsWorksheetViewModel.Rows)));

        var add = new Button { Content = Loc.Get("financial.statistics.addRow"), HorizontalAlignment = HorizontalAlignment.Stretch };
        add.Classes.Add("add-function");
        add.Bind(Button.CommandProperty, new Binding(nameof(StatisticsWorksheetViewModel.AddRowCommand)));
        var compute = new Button { Content = Loc.Get("financial.statistics.compute"), Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        compute.Classes.Add("fws-compute");
        compute.Bind(Button.CommandProperty, new Binding(nameof(StatisticsWorksheetViewModel.ComputeCommand)));
        var error = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 };
        error.Bind(IsVisibleProperty, new Binding(nameof(StatisticsWorksheetViewModel.HasError)));
        error.Bind(TextBlock.TextProperty, new Binding(nameof(StatisticsWorksheetViewModel.ErrorText)));
        error.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("brush.semantic.negative"));

        var left = (StackPanel)XamlViewBuilders.BuildSpacedPanelAlt(services);
        left.Children.AddRange([rows, add, compute, error]);

        var card = new Border();
        card.Classes.Add("fws-result");
        card.Bind(IsVisibleProperty, new Binding(nameof(StatisticsWorksheetViewModel.HasResult)));
        var lines = new StackPanel();
        foreach (var (path, cls) in new[] { ("ResultLabel", "fws-result-lbl"), ("ResultText", "fws-result-big"), ("ResultMeta", "fws-result-meta") })
        {
            var line = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            line.Classes.Add(cls);
            line.Bind(TextBlock.TextProperty, new Binding(path));
            lines.Children.Add(line);
        }
        card.Child = lines;

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("340,26,*"), Margin = new Avalonia.Thickness(24, 22, 24, 22) };
        var scroll = new ScrollViewer { Content = left, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        grid.Children.Add(scroll);
        Grid.SetColumn(card, 2);
        card.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(card);
        Content = grid;
    }
}
