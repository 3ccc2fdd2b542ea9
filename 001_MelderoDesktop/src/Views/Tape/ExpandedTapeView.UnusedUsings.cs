using Avalonia.Controls; using Avalonia.Controls.Shapes; using Avalonia.Input; using Avalonia.Interactivity; using Avalonia.Media;
using Meldero.Desktop.Localisation; using Meldero.Desktop.Spreadsheet; using Meldero.Desktop.ViewModels.Tape;
namespace Meldero.Desktop.Views.Tape;
public partial class ExpandedTapeView : UserControl {
}
