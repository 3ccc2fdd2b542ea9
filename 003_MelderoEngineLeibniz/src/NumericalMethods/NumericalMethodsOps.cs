namespace Meldero.Engine.Leibniz.NumericalMethods;

internal static class NumericalMethodsOps
{
    /// <summary>
    /// Setting keys used to group the numerical-methods operations; they all share the "numerical."
    /// prefix.
    /// </summary>
    public const string RootFinding = "numerical.rootfinding";

    public const string Differentiation = "numerical.differentiation";

    public const string Ode = "numerical.ode";

    public const string Quadrature = "numerical.quadrature";

    public const string Interpolation = "numerical.interpolation";

    public const string CurveFitting = "numerical.curvefitting";

    public const string Fft = "numerical.fft";

    public const string LinearProgramming = "numerical.linearprogramming";

    public const string Optimization = "numerical.optimization";

    /// <summary>
    /// A linear fit whose condition number exceeds 1e10 is switched automatically to another
    /// solving approach.
    /// </summary>
    public const double LinearFitConditionAutoSwitchThreshold = 1e10;

    /// <summary>
    /// The relative convergence tolerance.
    /// </summary>
    public const double RelativeTolerance = 1e-9;

    /// <summary>
    /// The absolute convergence tolerance.
    /// </summary>
    public const double AbsoluteTolerance = 1e-12;

    /// <summary>
    /// The iteration cap.
    /// </summary>
    public const int MaxIterations = 1000;

    /// <summary>
    /// Cap on ODE steps.
    /// </summary>
    public const int MaxOdeSteps = 1000;
}
