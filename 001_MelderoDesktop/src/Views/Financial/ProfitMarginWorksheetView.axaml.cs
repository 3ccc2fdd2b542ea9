/*
 * Avalonia user control whose constructor only loads its markup layout.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views.Financial;

public partial class ProfitMarginWorksheetView : UserControl
{
    public ProfitMarginWorksheetView()
    {
        // Builds the markup's controls, which don't exist before this call.
        InitializeComponent();
    }
}
