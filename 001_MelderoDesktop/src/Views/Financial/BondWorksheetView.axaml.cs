using Avalonia.Controls;

namespace Meldero.Desktop.Views.Financial;

/// <summary>Bond price and yield worksheet.</summary>
public partial class BondWorksheetView : UserControl
{
    /// <summary>
    /// Sets no DataContext; the compiled bindings expect a BondWorksheetViewModel.
    /// </summary>
    public BondWorksheetView() => InitializeComponent();
}
