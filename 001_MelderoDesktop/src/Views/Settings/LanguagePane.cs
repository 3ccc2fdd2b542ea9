/*
 * User control whose visual content comes from markup loaded in its constructor.
 */
namespace Meldero.Desktop.Views.Settings;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Settings;

public partial class LanguagePane : UserControl
{
/// <summary>
/// Without InitializeComponent, the markup's controls are never built and the pane stays empty.
/// </summary>
public LanguagePane()
{ InitializeComponent(); }
}
