/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views.Engineer;

public partial class EngineerConstantsView : UserControl
{
    public EngineerConstantsView()
    {
        InitializeComponent();
    }
}
