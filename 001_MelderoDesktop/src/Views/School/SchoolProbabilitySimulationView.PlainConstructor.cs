/*
 * Creates the user control and loads its markup-defined content through InitializeComponent.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views.School;

public partial class SchoolProbabilitySimulationView : UserControl
{
    public SchoolProbabilitySimulationView() => InitializeComponent();
}
