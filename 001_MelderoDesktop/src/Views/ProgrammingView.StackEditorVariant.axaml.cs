/*
 * When the editor loads, hands the view model's editor state to the named text editor and shows
 * its Stack items in the named list.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AvaloniaEdit;
using Meldero.Desktop.Programming;
using Meldero.Desktop.ViewModels.Programming;

namespace Meldero.Desktop.Views;

public partial class ProgrammingView : UserControl
{
    public ProgrammingView() => InitializeComponent();

    private void OnEditorLoaded(object? sender, RoutedEventArgs e)
    {
        // Any failed guard returns silently, leaving both controls unbound.
        if (DataContext is not ProgrammingViewModel vm) return;
        if (this.FindControl<TextEditor>("Editor") is not { } editor) return;
        if (this.FindControl<ItemsControl>("StackHost") is not { } stackHost) return;
        editor.BindEditor(vm.Editor);
        stackHost.ItemsSource = vm.Editor.Stack;
    }
}
