/*
 * Avalonia user control whose constructor builds its layout from the paired markup.
 */
namespace Meldero.Desktop.Views.Engineer;

public partial class EngineerVectorView : Avalonia.Controls.UserControl
{
    public EngineerVectorView()
    {
        // Loads that markup; without this call the control would show nothing.
        InitializeComponent();
    }
}
