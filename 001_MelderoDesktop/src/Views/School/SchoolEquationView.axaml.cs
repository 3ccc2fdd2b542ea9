/*
 * Avalonia user control whose layout is defined in its paired markup.
 */
using Avalonia.Controls;

namespace Meldero.Desktop.Views.School;

public partial class SchoolEquationView : UserControl
{
	public SchoolEquationView()
	{
		// Builds the markup's controls; they are unavailable before this call.
		InitializeComponent();
	}
}
