using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Meldero.Desktop.ViewModels.School.Percents;

namespace Meldero.Desktop.Views.School;

public partial class SchoolPercentsView : UserControl
{
    public SchoolPercentsView()
    {
        InitializeComponent();
        // The markup's empty templates and plain panels are filled from the builders.
        Fill(PART_Entry, XamlBuilders.BuildPercentRowTemplate);
        Fill(PART_Strip, XamlBuilders.BuildSegmentTemplate);
        PART_Strip.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)XamlBuilders.BuildStripPanel(null!));
        PART_Grid.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)XamlBuilders.BuildTenByTenGrid(null!));
        foreach (var cells in new[] { PART_ShareReadout, PART_WhatIfCells })
        {
            Fill(cells, XamlBuilders.BuildStatCell);
            cells.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)XamlBuilders.BuildSingleRowGrid(null!));
        }
        PART_Working.ItemTemplate = (IDataTemplate)XamlBuilders.BuildTopLevelTemplate(null!);
        // The focused row is the one whose field has the keyboard.
        PART_Entry.AddHandler(GotFocusEvent, (_, e) =>
        {
            if ((e.Source as Control)?.DataContext is PercentValueVm row && DataContext is SchoolPercentsViewModel vm)
                vm.FocusedRow = row;
        }, RoutingStrategies.Bubble);
    }


    private static void Fill(ItemsControl items, Func<IServiceProvider, object> build) =>
        items.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)build(null!));
}
