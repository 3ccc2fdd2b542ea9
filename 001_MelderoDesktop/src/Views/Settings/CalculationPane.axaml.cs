using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.Settings;

// CalculationPane - the "Calculation" settings category: the calc-mode, rounding and display defaults (with an
// "apply" button), the per-mode precision choices, the input toggles, and the mode visibility list; all localised.
public partial class CalculationPane : UserControl
{
    public CalculationPane()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the paired .axaml; its x:Class must name this exact type to be found.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
