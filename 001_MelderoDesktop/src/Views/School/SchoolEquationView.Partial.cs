using Avalonia.Controls;

namespace Meldero.Desktop.Views.School {
    public partial class SchoolEquationView : UserControl {
    }
}
