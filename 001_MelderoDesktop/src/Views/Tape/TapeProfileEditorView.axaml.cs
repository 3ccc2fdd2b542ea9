/*
 * Forwards the profile editor's add and remove clicks to TapeProfileEditorViewModel. Adding passes
 * the Code of the CurrencyInfo selected in PART_NewTarget. Removing passes the TapeTargetEditorRow
 * that is the clicked control's DataContext. Either click does nothing when the view model, the
 * selection or the row is missing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Meldero.Desktop.Connectors;
using Meldero.Desktop.ViewModels.Tape;

namespace Meldero.Desktop.Views.Tape;

/// <summary>Edits one tape profile; adding and removing targets goes through the view model.</summary>
public partial class TapeProfileEditorView : UserControl
{
    public TapeProfileEditorView()
    {
        InitializeComponent();
    }

    private void OnAddTargetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TapeProfileEditorViewModel vm && PART_NewTarget.SelectedItem is CurrencyInfo currency)
            vm.AddTarget(currency.Code);
    }

    private void OnRemoveTargetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TapeProfileEditorViewModel vm && (sender as Control)?.DataContext is TapeTargetEditorRow row)
            vm.RemoveTarget(row);
    }
}
