/*
 * Avalonia user control whose constructor loads its paired XAML markup at creation.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.School;

public partial class SchoolDistributionView : UserControl
{
    public SchoolDistributionView()
    {
        // Builds the controls declared in that markup.
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
