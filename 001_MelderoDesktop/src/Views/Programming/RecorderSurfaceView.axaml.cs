/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views.Programming;

public partial class RecorderSurfaceView : UserControl
{
    public RecorderSurfaceView()
    {
        InitializeComponent();
    }
}
