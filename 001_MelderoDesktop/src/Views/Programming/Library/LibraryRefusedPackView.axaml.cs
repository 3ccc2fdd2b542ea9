using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Meldero.Desktop.Views.Programming.Library;

/// <summary>
/// Loads the paired .axaml markup, whose x:Class must name this exact type.
/// </summary>
public partial class LibraryRefusedPackView : UserControl { public LibraryRefusedPackView() { InitializeComponent(); } private void InitializeComponent() { AvaloniaXamlLoader.Load(this); } }
