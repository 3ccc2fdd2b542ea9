namespace Meldero.Desktop.Views.Financial;

using Avalonia.Controls;

/// <summary>
/// Code-behind for the Breakeven worksheet view.
/// </summary>
public partial class BreakevenWorksheetView : UserControl
{
    /// <summary>Initialises the generated component tree.</summary>
    public BreakevenWorksheetView() => InitializeComponent();
}
