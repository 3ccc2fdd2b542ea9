/*
 * Avalonia user control code-behind that only builds its markup-defined layout.
 */
namespace Meldero.Desktop.Views.Financial
{
    public partial class PercentChangeWorksheetView : Avalonia.Controls.UserControl
    {
        public PercentChangeWorksheetView()
        {
            // Builds the control's children from its markup; they don't exist before this call.
            this.InitializeComponent();
        }
    }
}
