using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.School;

public partial class SchoolProbabilitySimulationView : UserControl
{
    public SchoolProbabilitySimulationView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the matching .axaml markup; its controls exist only afterward.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
