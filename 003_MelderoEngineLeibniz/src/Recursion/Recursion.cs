/*
 * Immutable records hold a recursion table: one row per index, with one cell for each named
 * sequence, a convergence verdict per sequence, and cobweb X/Y points.
 */
using System.Numerics;
using Meldero.Engine.Leibniz;

namespace Meldero.Engine.Leibniz.Recursion;

public sealed record SequenceVerdict(
    string Name,
    ConvergenceVerdict Verdict,
    bool HasLimit,
    decimal Limit);

public sealed record SequenceCell(decimal Value, bool HasSum, decimal Sum);

public sealed record RecursionRow(int Index, IReadOnlyList<SequenceCell> Cells);

public sealed record CobwebPoint(decimal X, decimal Y);

public sealed record RecursionTable(
    IReadOnlyList<string> SequenceNames,
    IReadOnlyList<RecursionRow> Rows,
    IReadOnlyList<SequenceVerdict> Verdicts,
    IReadOnlyList<CobwebPoint> Cobweb);
