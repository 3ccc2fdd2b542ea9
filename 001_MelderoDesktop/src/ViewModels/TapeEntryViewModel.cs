using Meldero.Engine.Tape.Session;

namespace Meldero.Desktop.ViewModels;

/// <summary>One tape entry as a list shows it: the line that was typed and what it gave.</summary>
public sealed class TapeEntryViewModel
{
    public TapeEntryViewModel(TapeEntry entry)
    {
        Id = entry.Id;
        SourceText = entry.SourceText;
        DisplayString = entry.DisplayString;
    }

    public TapeEntryId Id { get; }
    public string SourceText { get; }
    public string DisplayString { get; }
}
