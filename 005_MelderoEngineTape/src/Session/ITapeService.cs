/*
 * Declares a tape session: a read-only list of entries plus the reactive graph behind them.
 * Entries are appended as input, result or annotation, and each call returns the new TapeEntry.
 * Existing entries are annotated, edited or removed by id, or all cleared at once.
 */
using Meldero.Engine.Leibniz;
using Meldero.Engine.Tape.Reactive;

namespace Meldero.Engine.Tape.Session;

public interface ITapeService
{
    IReadOnlyList<TapeEntry> Entries { get; }
    IReactiveGraph Graph { get; }

    TapeEntry AppendInput(string sourceText);
    /// <summary>
    /// displayString and annotation are optional and default to null.
    /// </summary>
    TapeEntry AppendResult(Value value, string? displayString = null, string? annotation = null);
    TapeEntry AppendAnnotation(string text, IReadOnlyList<string>? tags = null);

    bool AnnotateEntry(TapeEntryId id, string text, IReadOnlyList<string>? tags = null);
    bool EditEntry(TapeEntryId id, string newSourceText);
    TapeRemovalResult RemoveEntry(TapeEntryId id);
    void Clear();

    RecomputeOutcome Recompute(TapeEntryId id);
    RecomputeOutcome Check(string? ruleName = null);

    event EventHandler<TapeEntry>? TapeEntryComputed;
    event EventHandler<TapeEntry>? TapeEntryRemoved;
    event EventHandler? TapeCleared;
    event EventHandler<RecomputeProgressEventArgs>? RecomputeProgress;
    event EventHandler<CycleDetectionResult>? CycleDetected;
}
