using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// The program buffer as the listing and the block editor show it: the Church text, its blocks,
/// the breakpoint lines, the line the debugger holds and the line of the last error.
/// </summary>
public sealed partial class CatenaListingViewModel : ObservableObject
{
    private readonly DebuggerViewModel _debugger;

    public CatenaListingViewModel(DebuggerViewModel debugger)
    {
        _debugger = debugger;
        _debugger.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DebuggerViewModel.PausedLine))
                OnPropertyChanged(nameof(PausedLine));
        };
    }

    [ObservableProperty]
    private string _text = string.Empty;

    [ObservableProperty]
    private int _errorLine;

    public ObservableCollection<BlockNodeViewModel> Blocks { get; } = new();

    public IReadOnlySet<int> Breakpoints => _debugger.Breakpoints;

    public int PausedLine => _debugger.PausedLine;

    /// <summary>Sets or clears the breakpoint on a listing line (1-based).</summary>
    public void ToggleBreakpoint(int line)
    {
        var lines = Text.Split('\n');
        _debugger.ToggleBreakpoint(line, line <= lines.Length ? lines[line - 1] : string.Empty);
        OnPropertyChanged(nameof(Breakpoints));
    }
}
