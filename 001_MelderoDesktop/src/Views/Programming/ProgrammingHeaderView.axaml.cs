/*
 * Avalonia user control whose content comes from its markup, loaded at construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.Programming;

public partial class ProgrammingHeaderView : UserControl
{
    public ProgrammingHeaderView()
    {
        // Without this load, the control shows nothing.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
