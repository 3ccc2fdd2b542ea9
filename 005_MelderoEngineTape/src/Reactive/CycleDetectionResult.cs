/*
 * Holds the outcome of a dependency-graph cycle check; the private constructor leaves only the
 * shared None result, which has an empty path, or Cycle, which needs a non-empty path.
 */
using Meldero.Engine.Tape.Session;

namespace Meldero.Engine.Tape.Reactive;

/// <summary>
/// Cycle detection result for the dependency graph.
/// </summary>
public sealed class CycleDetectionResult
{
    public static CycleDetectionResult None => NoneInstance;

    private static readonly CycleDetectionResult NoneInstance =
        new(hasCycle: false, path: Array.Empty<TapeEntryId>());

    private CycleDetectionResult(bool hasCycle, IReadOnlyList<TapeEntryId> path)
    {
        this.HasCycle = hasCycle;
        this.Path = path;
    }

    public static CycleDetectionResult Cycle(IReadOnlyList<TapeEntryId> path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Rejecting an empty path means a result with HasCycle true always carries at least one
        // entry.
        if (path.Count == 0) { throw new ArgumentException("A cycle path cannot be empty.", nameof(path)); }
        return new CycleDetectionResult(hasCycle: true, path: path);
    }

    public bool HasCycle { get; }

    public IReadOnlyList<TapeEntryId> Path { get; }
}
