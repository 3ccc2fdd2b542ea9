/*
 * The three verdicts a convergence check can reach.
 */
namespace Meldero.Engine.Leibniz.Recursion;

public enum ConvergenceVerdict
{
    Converged,
    Diverged,
    Oscillating
}
