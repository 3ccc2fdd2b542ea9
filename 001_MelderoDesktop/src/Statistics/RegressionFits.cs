/*
 * Maps each regression model to the name of its engine function, a display formula, and the names
 * of the figures in its result bag. Each mapping is a switch whose final discard arm catches every
 * model not listed before it. That arm gives Inverse "reg_inv" and "y = a + b/x". In Figures, it
 * gives a, b, r, RSQ and MSE to the linear, logarithmic, exponential and power models. MedMed has
 * only a and b, the polynomials report RSQ and MSE without r, sinusoidal and logistic report only
 * MSE, and Inverse has no MSE.
 */
namespace Meldero.Desktop.Statistics;

/// <summary>Each regression model's <c>reg_*</c> function in Leibniz, its formula and the names of its result figures.</summary>
public static class RegressionFits
{
    /// <summary>
    /// For example, Quadratic maps to "reg_quad".
    /// </summary>
    public static string Function(this RegressionModel model) => model switch
    {
        RegressionModel.LinearAbX => "reg_lin_ab",
        RegressionModel.MedMed => "reg_med",
        RegressionModel.Quadratic => "reg_quad",
        RegressionModel.Cubic => "reg_cubic",
        RegressionModel.Quartic => "reg_quartic",
        RegressionModel.Logarithmic => "reg_log",
        RegressionModel.ExpAbX => "reg_abx",
        RegressionModel.ExpAeBx => "reg_exp",
        RegressionModel.Power => "reg_power",
        RegressionModel.Sinusoidal => "reg_sin",
        RegressionModel.Logistic => "reg_logistic",
        _ => "reg_inv",
    };

    /// <summary>
    /// LinearAbX and MedMed share the same straight-line form.
    /// </summary>
    public static string Formula(this RegressionModel model) => model switch
    {
        RegressionModel.LinearAbX or RegressionModel.MedMed => "y = ax + b",
        RegressionModel.Quadratic => "y = ax² + bx + c",
        RegressionModel.Cubic => "y = ax³ + bx² + cx + d",
        RegressionModel.Quartic => "y = ax⁴ + bx³ + cx² + dx + e",
        RegressionModel.Logarithmic => "y = a + b·ln x",
        RegressionModel.ExpAbX => "y = a·bˣ",
        RegressionModel.ExpAeBx => "y = a·eᵇˣ",
        RegressionModel.Power => "y = a·xᵇ",
        RegressionModel.Sinusoidal => "y = a·sin(bx + c) + d",
        RegressionModel.Logistic => "y = c / (1 + a·e⁻ᵇˣ)",
        _ => "y = a + b/x",
    };

    /// <summary>The names of the result bag's figures, in bag order (the model tag that ends the bag is not one).</summary>
    public static string[] Figures(this RegressionModel model) => model switch
    {
        RegressionModel.MedMed => ["a", "b"],
        RegressionModel.Quadratic => ["a", "b", "c", "RSQ", "MSE"],
        RegressionModel.Cubic => ["a", "b", "c", "d", "RSQ", "MSE"],
        RegressionModel.Quartic => ["a", "b", "c", "d", "e", "RSQ", "MSE"],
        RegressionModel.Sinusoidal => ["a", "b", "c", "d", "MSE"],
        RegressionModel.Logistic => ["a", "b", "c", "MSE"],
        RegressionModel.Inverse => ["a", "b", "r", "RSQ"],
        _ => ["a", "b", "r", "RSQ", "MSE"],
    };
}
