using RelationalTable = Meldero.Engine.Leibniz.Relational.RelationalTable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using AvaloniaEdit.TextMate;
using Meldero.Desktop.ViewModels;
using Meldero.Engine.Connectors;
using Meldero.Engine.Connectors.Local;
using Meldero.Language.Church;
using Meldero.Language.Church.Results;

namespace Meldero.Desktop.Views.School;

public partial class SchoolView : UserControl
{

}
