namespace Meldero.Engine.Leibniz.Equations;

/// <summary>
/// Classification of a linear system A·x = b.
/// </summary>
public enum LinearSystemClass
{
    Unique,
    NoSolution,
    InfinitelyMany,
}

/// <summary>
/// Kind of an elementary row operation.
/// </summary>
public enum RowOperationKind
{
    /// <summary>R[i] ↔ R[j].</summary>
    Swap,
    /// <summary>R[i] ← k·R[i].</summary>
    Scale,
    /// <summary>R[i] ← R[i] + k·R[j].</summary>
    Eliminate,
}
