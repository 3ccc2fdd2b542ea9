/*
 * Settings pane user control that builds its content from associated XAML markup.
 */
using Avalonia.Controls;
namespace Meldero.Desktop.Views.Settings
{
    public partial class PrivacyPane : UserControl
    {
        public PrivacyPane()
        {
            // Without this call the pane shows none of its markup-defined content.
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
