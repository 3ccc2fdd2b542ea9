/*
 * Avalonia user control code-behind; builds its layout from paired markup.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views.Financial;

public partial class CashFlowWorksheetView : UserControl
{
    public CashFlowWorksheetView()
    {
        // Must run first so named controls exist before use.
        InitializeComponent();
    }
}
