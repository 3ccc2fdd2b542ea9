using Avalonia.Controls;

namespace Meldero.Desktop.Views.Engineer;

/// <summary>The Engineer mode: the surface rail and the open surface.</summary>
public partial class EngineerView : UserControl
{
    public EngineerView()
    {
        InitializeComponent();
    }
}
