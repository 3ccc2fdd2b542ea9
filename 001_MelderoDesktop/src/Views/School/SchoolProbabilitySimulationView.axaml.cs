/*
 * Sets up a user control whose six item lists draw their entries through builder functions, each
 * of which gets one shared static service provider.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace Meldero.Desktop.Views.School;

public partial class SchoolProbabilitySimulationView : UserControl
{
    /// <summary>
    /// Created once for the type and shared by every instance and every template call.
    /// </summary>
    private static readonly IServiceProvider Services = XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null);

    public SchoolProbabilitySimulationView()
    {
        // Runs first so the named list controls exist before their templates are set.
        InitializeComponent();
        // The lists' item templates are the view's builders.
        Fill(PART_Sectors, ViewBuilders.BuildLayoutGrid);
        Fill(PART_Bag, ViewBuilders.BuildSimulationLayout);
        Fill(PART_Rows, ViewBuilders.BuildProbabilityLayout);
        Fill(PART_Stats, ViewBuilders.BuildStatRow);
        // Stats also get a custom items panel, which the template builds anew each time it is
        // used.
        PART_Stats.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ViewBuilders.BuildSpacedStack(Services));
        Fill(PART_Vars, ViewBuilders.BuildGridHeader);
        Fill(PART_Notices, ViewBuilders.BuildNoticeCard);
    }

    /// <summary>
    /// The template ignores both its item and namescope arguments, and casts build's result to
    /// Control, so a builder that returns a non-control throws when an item is rendered.
    /// </summary>
    private static void Fill(ItemsControl items, Func<IServiceProvider, object> build) =>
        items.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)build(Services));
}
