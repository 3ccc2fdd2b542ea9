/*
 * Avalonia user control whose constructor just builds its UI from the paired markup.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views.Financial;

public partial class InterestConversionWorksheetView : UserControl
{
    public InterestConversionWorksheetView() => InitializeComponent();
}
