/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views.Engineer;

public partial class EngineerUnitsView : UserControl
{
    public EngineerUnitsView()
    {
        InitializeComponent();
    }
}
