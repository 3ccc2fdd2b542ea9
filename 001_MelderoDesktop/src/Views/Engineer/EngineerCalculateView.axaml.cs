using Avalonia.Controls;
using Avalonia.Input;
using Meldero.Desktop.Input;
using Meldero.Desktop.ViewModels.Engineer;

namespace Meldero.Desktop.Views.Engineer;

/// <summary>The Engineer calculator: display, typed line, the Sci and Num keypads, variables and history.</summary>
public partial class EngineerCalculateView : UserControl
{
    public EngineerCalculateView()
    {
        InitializeComponent();
    }

    /// <summary>Leaving the surface empties the line box: its caret binding goes first, so that it writes no 0 back to the machine.</summary>
    protected override void OnDataContextChanged(System.EventArgs e)
    {
        if (DataContext is null)
            Avalonia.Data.BindingOperations.GetBindingExpressionBase(LineBox, TextBox.CaretIndexProperty)?.Dispose();
        base.OnDataContextChanged(e);
    }

    /// <summary>Enter evaluates the typed line, as EXE does.</summary>
    private void OnLineKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is EngineerCalculateViewModel vm)
        {
            vm.Machine.Execute(new CalcCommand.Equal());
            e.Handled = true;
        }
    }
}
