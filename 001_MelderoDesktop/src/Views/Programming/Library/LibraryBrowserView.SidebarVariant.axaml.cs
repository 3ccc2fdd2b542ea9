/*
 * Supplies the constructor for the partial LibraryBrowserView control, which builds its
 * markup-defined layout on creation.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.ViewModels;
using Meldero.Engine.Connectors;

namespace Meldero.Desktop.Views.Programming.Library
{
    public partial class LibraryBrowserView : UserControl
    {
        public LibraryBrowserView()
        {
            // Loads the paired AXAML; named child controls exist only after this call.
            InitializeComponent();
        }
    }
}
