using Avalonia;
using Avalonia.Controls;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Programming;
using Meldero.Desktop.Views.Programming;

namespace Meldero.Desktop.Views;

public partial class ProgrammingView : UserControl {
}
