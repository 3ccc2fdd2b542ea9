/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views.Financial;

/// <summary>Financial dates — interactive worksheet.</summary>
public partial class DateWorksheetView : UserControl
{
    /// <summary>
    /// Builds the controls declared in the XAML before the view is used.
    /// </summary>
    public DateWorksheetView() { InitializeComponent(); }
}
