/*
 * Main window; its constructor only loads the window's markup layout.
 */
using Avalonia.Controls;

namespace Meldero.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
