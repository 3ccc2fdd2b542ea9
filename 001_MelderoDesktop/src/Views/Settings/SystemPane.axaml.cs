/*
 * Settings pane control that builds its visual tree from its XAML on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.Settings
{
    public partial class SystemPane : UserControl
    {
        public SystemPane()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
