using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Meldero.Desktop.ViewModels;
using Meldero.Engine.Connectors;
using Meldero.Language.Church;

namespace Meldero.Desktop.Views.School;

public partial class SchoolView : UserControl
{

}
