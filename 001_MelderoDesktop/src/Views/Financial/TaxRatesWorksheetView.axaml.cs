/*
 * Avalonia user control code-behind whose constructor only loads its markup-defined layout.
 */
namespace Meldero.Desktop.Views.Financial;

using Avalonia.Controls;

public partial class TaxRatesWorksheetView : UserControl
{
    public TaxRatesWorksheetView()
    {
        InitializeComponent();
    }
}
