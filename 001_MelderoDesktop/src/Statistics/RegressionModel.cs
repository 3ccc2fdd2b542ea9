/*
 * Regression model choices with explicit numbers, so each keeps its value even if members are
 * reordered.
 */
namespace Meldero.Desktop.Statistics;

public enum RegressionModel
{
    LinearAbX = 0,
    MedMed = 1,
    Quadratic = 2,
    Cubic = 3,
    Quartic = 4,
    Logarithmic = 5,
    ExpAbX = 6,
    ExpAeBx = 7,
    Power = 8,
    Sinusoidal = 9,
    Logistic = 10,
    Inverse = 11,
}
