/*
 * Avalonia user control code-behind; its constructor builds the XAML-defined layout.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views.Financial;

public partial class AmortizationWorksheetView : UserControl
{
    public AmortizationWorksheetView()
    {
        InitializeComponent();
    }
}
