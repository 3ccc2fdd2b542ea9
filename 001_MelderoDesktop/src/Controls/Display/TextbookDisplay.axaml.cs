using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Meldero.Desktop.ViewModels.Display;

namespace Meldero.Desktop.Controls.Display;

/// <summary>
/// Textbook-style display: the annunciator row, the echoed input and the
/// result, shown exactly or as a decimal, with the S⇔D toggle between them.
/// </summary>
public partial class TextbookDisplay : UserControl
{
    /// <summary>
    /// Bindings are compiled against SchoolDisplayViewModel, so DataContext must be one.
    /// </summary>
    public TextbookDisplay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the paired .axaml, whose x:Class must name this type.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
