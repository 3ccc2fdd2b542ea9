using System;
using System.Linq;
using System.Threading;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Meldero.Engine.Leibniz.NumericalMethods;

/// <summary>
/// The curve-fitting methods of the numerical-methods engine (design spec §5.9; field
/// language §1.5.5; 05-references.md §4): linear and polynomial least-squares fitting, and the
/// Levenberg–Marquardt nonlinear fit. The polynomial fit is a port of its <c>polynomial_regression.m</c>
/// counterpart. The nonlinear fit returns the structured numerical failure condition
/// rather than throwing, so the function wrapper raises the matching Meldero structured error.
/// </summary>
internal static class CurveFitting
{
    /// <summary>
    /// Linear least-squares fit. Equivalent to <see cref="FitPolynomial"/> at degree 1
    /// (design spec §1.5.5, polynomial_regression.m 48–85); the coefficient vector is <c>[slope, intercept]</c>.
    /// </summary>
    /// <param name="x">Independent values.</param>
    /// <param name="y">Dependent values; must have the same length as <paramref name="x"/>.</param>
    /// <param name="conditionThreshold">Condition-number threshold above which the SVD path is taken.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The fitted coefficient vector, R², and whether the SVD path was used.</returns>
    /// <exception cref="OperationCanceledException">Cancellation was requested.</exception>
    public static LinearFitResult FitLinear(double[] x, double[] y, double conditionThreshold, CancellationToken ct)
    {
        return FitPolynomial(x, y, 1, conditionThreshold, ct);
    }

    /// <summary>
    /// Polynomial least-squares fit. Builds the Vandermonde matrix for <c>degree</c>,
    /// decomposes it by SVD, tests its condition number against <paramref name="conditionThreshold"/>, and solves
    /// the system with the SVD pseudo-inverse when the matrix is ill-conditioned (otherwise thin QR —
    /// polynomial_regression.m 118–145, 163–171).
    /// </summary>
    /// <param name="x">Independent values.</param>
    /// <param name="y">Dependent values; must have the same length as <paramref name="x"/>.</param>
    /// <param name="degree">Polynomial degree, at least 1.</param>
    /// <param name="conditionThreshold">Condition-number threshold: above it the fit takes the SVD path; otherwise the QR path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The fitted coefficient vector, R², and whether the SVD path was used.</returns>
    /// <exception cref="OperationCanceledException">Cancellation was requested.</exception>
    public static LinearFitResult FitPolynomial(double[] x, double[] y, int degree, double conditionThreshold, CancellationToken ct)
    {
        int n = x.Length;
        int m = degree + 1;
        // Vandermonde matrix: row j is [x_j^degree, x_j^(degree-1), ..., x_j, 1]
        // (polynomial_regression.m: X = [x.^degree, x.^(degree-1), ..., ones]).
        var vander = Matrix<double>.Build.Dense(n, m);
        // Each row is filled from the rightmost column leftward so the running power starts at 1
        // and picks up one factor of x per column, with no Math.Pow. For x = 2 and degree 2 the
        // row is [4, 2, 1].
        for (int r = 0; r < n; r++)
        {
            double pow = 1.0;
            for (int c = m - 1; c >= 0; c--)
            {
                vander[r, c] = pow;
                pow *= x[r];
            }
        }
        Vector<double> rhs = Vector<double>.Build.DenseOfArray(y);
        ct.ThrowIfCancellationRequested();
        // The full SVD is computed only to read the condition number; it is then reused as the
        // solver when the matrix is ill-conditioned.
        var svd = vander.Svd(computeVectors: true);
        ct.ThrowIfCancellationRequested();
        // The singular values are monotonically decreasing (MathNet), so the largest/smallest ratio is the
        // condition number.
        Vector<double> s = svd.S;
        double sigmaMax = s[0], sigmaMin = s[s.Count - 1];
        // A zero smallest singular value means rank deficiency; infinity is used there so the SVD
        // path is always taken.
        double cond = sigmaMin > 0.0 ? sigmaMax / sigmaMin : double.PositiveInfinity;
        bool usedSvd;
        Vector<double> coeffs;
        if (cond > conditionThreshold)
        {
            coeffs = svd.Solve(rhs);
            usedSvd = true;
        }
        else
        {
            // Thin QR solves the least-squares system for a tall Vandermonde matrix; it is used
            // only when the condition number is at or below the threshold.
            coeffs = vander.QR(QRMethod.Thin).Solve(rhs);
            usedSvd = false;
        }
        ct.ThrowIfCancellationRequested();
        double[] coefficients = coeffs.ToArray();
        // The coefficients are degree-descending to match the Vandermonde columns, which is the
        // order EvaluatePoly expects.
        return new LinearFitResult(coefficients, RSquared(x, y, coefficients), usedSvd);
    }

    /// <summary>R² against the observed <paramref name="x"/>, <paramref name="y"/> given the fitted <paramref name="coeff"/> (design spec §2.10/§6.7: R² = 1 − SS_res/SS_tot).</summary>
    private static double RSquared(double[] x, double[] y, double[] coeff)
    {
        double mean = 0.0;
        for (int i = 0; i < y.Length; i++) mean += y[i];
        // Empty input makes the mean NaN through 0/0.
        mean /= y.Length;
        double ssRes = 0.0, ssTot = 0.0;
        for (int i = 0; i < x.Length; i++)
        {
            double pred = EvaluatePoly(coeff, x[i]);
            double resid = y[i] - pred;
            ssRes += resid * resid;
            double dev = y[i] - mean;
            ssTot += dev * dev;
        }
        // When all y are equal, SS_tot is zero and R² is reported as 1 rather than dividing by
        // zero.
        return ssTot != 0.0 ? 1.0 - ssRes / ssTot : 1.0;
    }

    /// <summary>Evaluate a polynomial with coefficients <paramref name="coeff"/> (degree-descending, MATLAB convention) at <paramref name="x"/>, by Horner's method.</summary>
    private static double EvaluatePoly(double[] coeff, double x)
    {
        double acc = 0.0;
        foreach (double c in coeff) acc = acc * x + c;
        return acc;
    }

    // ---- Nonlinear curve fitting -- Levenberg–Marquardt ---------------------------------------

    /// <summary>The LM initial dampening factor λ.</summary>
    private const double LmInitialLambda = 1e-3;
    /// <summary>The dampening increase on a rejected step and decrease on an accepted one (R-3.3; the Nielsen/Madsen-style factor-of-10 pair).</summary>
    private const double LmLambdaUp = 10.0, LmLambdaDown = 10.0;
    /// <summary>The relative step-change convergence tolerance.</summary>
    private const double LmParameterTolerance = 1e-9;
    /// <summary>The relative gradient tolerance.</summary>
    private const double LmGradientTolerance = 1e-9;
    /// <summary>The relative step for forward-difference Jacobian columns.</summary>
    private const double LmJacobianStep = 1e-7;

    /// <summary>
    /// Capability <c>callable_numerics</c>, NativeFunction <c>fit_nonlinear</c> (design spec §5, R-3.3).
    /// Damped Gauss–Newton (Levenberg–Marquardt) nonlinear least squares: starting from <paramref name="start"/>,
    /// find the parameter vector minimizing <c>‖ y − model(x; p) ‖²</c>. Each iteration solves the damped normal
    /// system <c>(JᵀJ + λ·diag(JᵀJ))·δ = Jᵀ·r</c> for the step δ with a thin QR factorization, accepts the step when
    /// it lowers the sum of squared residuals (λ ← λ/10, floored at 1e-12), else rejects it and raises the dampening
    /// (λ ← λ·10). Stops when the gradient norm or the accepted step falls below the tolerance relative to the
    /// parameter norm, when no damping trial lowers the sum of squares, or at the iteration bound. A non-convergent
    /// solve returns the structured failure rather than throwing.
    /// </summary>
    /// <param name="model">The model callable <c>f(x; p)</c>, bound through <see cref="CallableBridge.BindModel"/>.</param>
    /// <param name="x">Independent values.</param>
    /// <param name="y">Dependent values; must have the same length as <paramref name="x"/>.</param>
    /// <param name="start">Initial parameter vector; non-empty.</param>
    /// <param name="maxIter">Maximum damped Gauss–Newton iterations.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The fitted parameters, R², and iteration count; structured failure when unconverged.</returns>
    /// <exception cref="OperationCanceledException">Cancellation was requested.</exception>
    public static NonlinearFitResult FitNonlinear(
        System.Func<double, double[], double> model, double[] x, double[] y, double[] start, int maxIter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(model);
        int m = x.Length;                          // number of data points
        int q = start.Length;                      // number of parameters
        // The start array is cloned so the caller's array is never modified by the accepted steps.
        var p = (double[])start.Clone();
        double lambda = LmInitialLambda;
        double ssSolution = SumSquares(model, x, y, p);
        int iter = 0;
        for (int iteration = 1; iteration <= maxIter; iteration++)
        {
            iter = iteration;
            ct.ThrowIfCancellationRequested();
            // Residuals r = y − model(x; p) at the current parameters.
            var r = Vector<double>.Build.Dense(m);
            for (int i = 0; i < m; i++) r[i] = y[i] - model(x[i], p);
            // Forward-difference Jacobian J[i,j] = ∂model(x_i)/∂p_j.
            var jac = Matrix<double>.Build.Dense(m, q);
            for (int j = 0; j < q; j++)
            {
                // The step is relative, so large parameters get proportionally larger differences;
                // it has an absolute floor of 1e-7 near zero. For p = 5000 the step is 5e-4.
                double hj = LmJacobianStep * Math.Max(1.0, Math.Abs(p[j]));
                var pj = (double[])p.Clone();
                pj[j] += hj;
                // model(x[i], p) is re-evaluated in every column, so each iteration costs about
                // 2·m·q model calls for the Jacobian on top of the residuals.
                for (int i = 0; i < m; i++) jac[i, j] = (model(x[i], pj) - model(x[i], p)) / hj;
            }
            Matrix<double> jtj = jac.Transpose() * jac;            // JᵀJ
            Vector<double> jtr = jac.Transpose() * r;              // Jᵀr
            // Convergence: the gradient norm is within tolerance of the current parameter norm.
            double residNorm = jtr.L2Norm();
            double chiScale = Vector<double>.Build.DenseOfArray(p).L2Norm();
            // The tolerance is added to the parameter norm so an all-zero parameter vector still
            // gets a positive threshold.
            if (residNorm <= LmGradientTolerance * (chiScale + LmGradientTolerance))
                return new NonlinearFitResult(true, p, RSquaredModel(model, x, y, p), iter);

            // Damping-factor trial: the LM loop retries with a larger λ when a step fails to reduce the SSE.
            bool accepted = false;
            // Thirty trials cap the damping escalation at a factor of 10^30; if none lowers the
            // SSE, the fit gives up as unconverged.
            for (int trial = 0; trial < 30 && !accepted; trial++)
            {
                Matrix<double> damped = jtj.Clone();
                // Marquardt scaling damps each diagonal entry by itself, so a parameter whose
                // Jacobian column is all zero stays undamped and relies on the catch below.
                for (int j = 0; j < q; j++) damped[j, j] += lambda * jtj[j, j];
                Vector<double> step;
                try { step = damped.QR(QRMethod.Thin).Solve(jtr); }
                catch (Exception)
                {
                    // A singular damped system: raise λ and retry.
                    lambda *= LmLambdaUp;
                    continue;
                }
                // A non-finite step is treated like a singular system rather than being tried,
                // because it would produce a NaN sum of squares.
                if (step.Any(v => double.IsNaN(v) || double.IsInfinity(v))) { lambda *= LmLambdaUp; continue; }
                var cand = new double[q];
                for (int j = 0; j < q; j++) cand[j] = p[j] + step[j];
                double ssCand = SumSquares(model, x, y, cand);
                // Only a strict decrease is accepted, so a step that leaves the SSE unchanged
                // counts as rejected and raises λ.
                if (ssCand < ssSolution)
                {
                    double stepNorm = step.L2Norm();
                    p = cand;
                    ssSolution = ssCand;
                    // The 1e-12 floor keeps λ from underflowing toward zero after a long run of
                    // accepted steps.
                    lambda = Math.Max(lambda / LmLambdaDown, 1e-12);
                    accepted = true;
                    // The accepted step, relative to the parameter norm, signals convergence when it is small.
                    if (stepNorm <= LmParameterTolerance * (chiScale + LmParameterTolerance))
                        return new NonlinearFitResult(true, p, RSquaredModel(model, x, y, p), iter);
                }
                else lambda *= LmLambdaUp; // reject the step, raise the dampening (LM step)
            }
            // The current best p is still returned with the failure, alongside its R² and
            // iteration count.
            if (!accepted) return new NonlinearFitResult(false, p, RSquaredModel(model, x, y, p), iter);
        }
        return new NonlinearFitResult(false, p, RSquaredModel(model, x, y, p), iter);
    }

    /// <summary>The sum of squared residuals <c>Σ (y_i − model(x_i; p))²</c>.</summary>
    private static double SumSquares(System.Func<double, double[], double> model, double[] x, double[] y, double[] p)
    {
        double ss = 0.0;
        for (int i = 0; i < x.Length; i++) { double res = y[i] - model(x[i], p); ss += res * res; }
        return ss;
    }

    /// <summary>R² <c>1 − SumSquares(model) / SS_tot</c> — the numerical-fitting R² measure (the R² exposes).</summary>
    private static double RSquaredModel(System.Func<double, double[], double> model, double[] x, double[] y, double[] p)
    {
        double mean = 0.0;
        for (int i = 0; i < y.Length; i++) mean += y[i];
        mean /= y.Length;
        double ssRes = 0.0, ssTot = 0.0;
        for (int i = 0; i < x.Length; i++)
        {
            double res = y[i] - model(x[i], p);
            ssRes += res * res;
            double dev = y[i] - mean;
            ssTot += dev * dev;
        }
        return ssTot != 0.0 ? 1.0 - ssRes / ssTot : 1.0;
    }
}
