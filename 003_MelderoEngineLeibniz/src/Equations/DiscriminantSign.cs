using System.Numerics;

namespace Meldero.Engine.Leibniz.Equations;

/// <summary>
/// Discriminant sign as a three-way classification.
/// </summary>
public enum DiscriminantSign
{
    /// <summary>D &gt; 0.</summary>
    Positive,
    /// <summary>D == 0.</summary>
    Zero,
    /// <summary>D &lt; 0.</summary>
    Negative,
}
