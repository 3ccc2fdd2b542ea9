namespace Meldero.Engine.Leibniz.NumericalMethods;

/// <summary>
/// Result of finding a one-dimensional minimum.
/// </summary>
/// <param name="Converged">True when the stop criterion was reached within tolerance.</param>
/// <param name="MinimumX">Abscissa at which the minimum was found.</param>
/// <param name="MinimumValue">Function value at <paramref name="MinimumX"/>.</param>
/// <param name="Iterations">Optimiser iterations performed.</param>
internal readonly record struct Minimize1dResult(
    bool Converged,
    double MinimumX,
    double MinimumValue,
    int Iterations
);
