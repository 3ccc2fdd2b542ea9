using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels.Panes;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>
/// Calculate's stand-in surface: the session's tape beside the engine's functions and the tape's
/// history of typed lines.
/// </summary>
public sealed class SchoolCalculatePlaceholderViewModel : SchoolToolViewModel
{
    public SchoolCalculatePlaceholderViewModel(TapeViewModel tape)
        : base(SchoolSurfaceKind.Calculate)
    {
        Tape = tape ?? throw new ArgumentNullException(nameof(tape));
        FunctionPicker = new SchoolFunctionPicker(new NumericFunctionRegistry().Enumerate()
            .Select(d => new FunctionPickerItem(d.Name)).OrderBy(f => f.Name, StringComparer.Ordinal));
        History = new SchoolTapeHistory(tape.Session);
    }

    public TapeViewModel Tape { get; }
    public SchoolFunctionPicker FunctionPicker { get; }
    public SchoolTapeHistory History { get; }
}

/// <summary>The functions a picker offers and the one chosen.</summary>
public sealed partial class SchoolFunctionPicker : ObservableObject
{
    public SchoolFunctionPicker(IEnumerable<FunctionPickerItem> functions)
    {
        Functions = functions.ToArray();
    }

    public IReadOnlyList<FunctionPickerItem> Functions { get; }

    [ObservableProperty]
    private FunctionPickerItem? _selected;
}

/// <summary>The tape's entries, kept up to date as lines are computed, removed or cleared.</summary>
public sealed class SchoolTapeHistory
{
    public SchoolTapeHistory(DesktopTapeSession session)
    {
        var tape = session.Tape;
        foreach (var entry in tape.Entries)
            Entries.Add(new TapeEntryViewModel(entry));
        // A recomputed or edited entry replaces its row; a new one is added at the end.
        tape.TapeEntryComputed += (_, entry) =>
        {
            var row = new TapeEntryViewModel(entry);
            var at = Entries.ToList().FindIndex(e => e.Id == entry.Id);
            if (at >= 0)
                Entries[at] = row;
            else
                Entries.Add(row);
        };
        tape.TapeEntryRemoved += (_, entry) =>
        {
            var at = Entries.ToList().FindIndex(e => e.Id == entry.Id);
            if (at >= 0)
                Entries.RemoveAt(at);
        };
        tape.TapeCleared += (_, _) => Entries.Clear();
    }

    public ObservableCollection<TapeEntryViewModel> Entries { get; } = new();
}
