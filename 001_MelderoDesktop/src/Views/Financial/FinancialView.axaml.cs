using Avalonia.Controls;

namespace Meldero.Desktop.Views.Financial;

/// <summary>Financial mode: the TVM card, its keys and the worksheet list.</summary>
public partial class FinancialView : UserControl
{
    public FinancialView() => InitializeComponent();
}
