namespace Meldero.Engine.Leibniz.NumericalMethods;

/// <summary>
/// Result of integrating over an interval.
/// </summary>
/// <param name="Converged">True when the requested tolerance was reached.</param>
/// <param name="Value">Approximate integral value.</param>
/// <param name="ErrorEstimate">Error estimate reported back to the caller.</param>
internal readonly record struct QuadratureResult(
    bool Converged,
    double Value,
    double ErrorEstimate
);
