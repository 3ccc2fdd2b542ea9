using Avalonia.Controls;

namespace Meldero.Desktop.Views.Financial;

/// <summary>
/// View for a Statistics worksheet.
/// </summary>
public partial class StatisticsWorksheetView : UserControl
{
    public StatisticsWorksheetView()
    {
        // Loads the paired AXAML layout; without it the view stays empty.
        InitializeComponent();
    }
}
