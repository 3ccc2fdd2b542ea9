using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Meldero.Desktop.ViewModels.School.Percents;

namespace Meldero.Desktop.Views.School;

public partial class SchoolPercentsView : UserControl
{
}
