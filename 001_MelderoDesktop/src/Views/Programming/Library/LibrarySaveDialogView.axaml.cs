using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.Programming.Library;

/// <summary>
/// The "Save to library" dialog body: a header with a state icon, an alert strip,
/// coloured category tiles, a tag-token field, a pill toggle and the footer actions
/// for a plain save, a name collision, a locked entry and an older entry.
/// </summary>
public partial class LibrarySaveDialogView : UserControl
{
    public LibrarySaveDialogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the paired axaml markup into this control; without this call the dialog shows nothing.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
