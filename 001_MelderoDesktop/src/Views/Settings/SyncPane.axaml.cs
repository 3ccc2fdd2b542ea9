/*
 * Avalonia user control whose visual tree is loaded from its paired XAML when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.Settings;

public partial class SyncPane : UserControl
{
    public SyncPane()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
