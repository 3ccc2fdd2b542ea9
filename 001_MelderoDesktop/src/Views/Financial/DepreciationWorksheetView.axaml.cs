/*
 * Code-behind for the depreciation worksheet, where pressing a row runs that row's select command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Meldero.Desktop.ViewModels.Financial;

namespace Meldero.Desktop.Views.Financial;

public partial class DepreciationWorksheetView: UserControl {
	
	/// <summary>Single click anywhere on a row loads the row.</summary>
	void OnRowPressed(object? sender, PointerPressedEventArgs e) {
		// Presses from controls whose DataContext is not a schedule row are ignored.
		if (sender is Control c && c.DataContext is DepreciationScheduleRowViewModel row) {
			row.SelectCommand.Execute(null);
		}
	}

	public DepreciationWorksheetView() {
		InitializeComponent();
	}
}
