using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.Programming.Library;

/// <summary>
/// Trust confirm dialog for a library package: shows the package address (with an https badge
/// when secure), what the library may and may not do, the re-verification cadence picks and the
/// deny / trust actions.
/// </summary>
public partial class LibraryTrustDialogView : UserControl
{
    public LibraryTrustDialogView()
    {
        // Builds the controls from the paired axaml; no child controls or bindings exist before
        // this call.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
