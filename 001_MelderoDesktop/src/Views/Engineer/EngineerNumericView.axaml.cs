/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views.Engineer;

public partial class EngineerNumericView : UserControl
{
    public EngineerNumericView()
    {
        InitializeComponent();
    }
}
