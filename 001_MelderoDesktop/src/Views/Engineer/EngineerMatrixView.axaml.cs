/*
 * Avalonia user control code-behind; the constructor only loads the control's AXAML markup.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views.Engineer;

public partial class EngineerMatrixView : UserControl
{
    public EngineerMatrixView()
    {
        InitializeComponent();
    }
}
