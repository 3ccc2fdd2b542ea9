using System.Numerics;

namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// Mode of the pin marking a branch-continuity root of a multi-valued function.
/// </summary>
public enum BranchPinMode
{
    /// <summary>Continuity pin — continue previous branch.</summary>
    Continuity,
    /// <summary>Index pin — select a specific branch index.</summary>
    Index,
    /// <summary>Near-point pin — pick the root nearest a target point.</summary>
    NearPoint,
}
