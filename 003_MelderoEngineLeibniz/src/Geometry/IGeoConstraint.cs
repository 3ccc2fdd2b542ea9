namespace Meldero.Engine.Leibniz.Geometry;

/// <summary>
/// Contract for one geometric constraint, named by Kind, over the scene objects listed in
/// InvolvedIds.
/// </summary>
public interface IGeoConstraint
{
    string Kind { get; }

    /// <summary>Object ids involved in this constraint.</summary>
    IReadOnlyList<int> InvolvedIds { get; }

    /// <summary>Solve the constraint against the scene; returns null when it cannot be solved.</summary>
    int? Solve(GeoScene scene);
}
