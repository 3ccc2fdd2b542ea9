using System.Collections.Generic;

namespace Meldero.Engine.Leibniz.NumericalMethods;

/// <summary>
/// Solution trajectory returned by an ODE integrator.
/// </summary>
/// <param name="Converged">
/// <c>true</c> when the integrator stayed within tolerance.
/// </param>
/// <param name="Points">
/// Time-stamped samples of the solution.
/// </param>
/// <param name="Steps">Number of integration steps the solver executed.</param>
internal readonly record struct OdeResult(
    bool Converged,
    IReadOnlyList<OdeSolutionPoint> Points,
    int Steps
);
