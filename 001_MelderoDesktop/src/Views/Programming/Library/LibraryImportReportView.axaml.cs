using Avalonia.Controls;

namespace Meldero.Desktop.Views.Programming.Library;

/// <summary>
/// Viewer for the content of a library import report.
/// </summary>
public partial class LibraryImportReportView : UserControl {
    public LibraryImportReportView() {
        // Loads the matching .axaml markup; controls and bindings exist only afterwards.
        InitializeComponent();
    }

    private void InitializeComponent() {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
