using MathNet.Numerics.LinearAlgebra;

namespace Meldero.Engine.Leibniz.Statistics;

/// <summary>
/// Hand-rolled Levenberg-Marquardt nonlinear least squares: residual
/// <c>r(beta) = y - model(beta)</c>, Jacobian approximated by forward finite
/// differences (<c>step = 1e-7 × max(1, |beta_j|)</c>), damped normal
/// equations solved per iteration via MathNet <c>QR(Thin).Solve</c>, with
/// step-norm and cost-reduction termination criteria.
/// </summary>
/// <remarks>
/// Singular normal equations during the damping sweep must not
/// throw: the sweep retries with increased damping, and the fit fails with
/// <see cref="NonlinearFit.Fit"/> returning <c>false</c>.
/// </remarks>
internal static class NonlinearFit
{
	/// <summary>
	/// Maximum Levenberg-Marquardt iterations before the fit declares
	/// non-convergence.
	/// </summary>
	private const int MaxIterations = 200;

	/// <summary>
	/// Initial Levenberg-Marquardt damping factor, applied to the diagonal of
	/// the J^T J matrix.
	/// </summary>
	private const double InitialLambda = 1e-3;

	/// <summary>
	/// Damping factor increase applied when a trial step does not improve the
	/// residual norm.
	/// </summary>
	private const double LambdaUp = 10.0;

	/// <summary>
	/// Damping factor decrease applied when a trial step improves the residual
	/// norm.
	/// </summary>
	private const double LambdaDown = 10.0;

	/// <summary>
	/// Convergence tolerance on the step-to-parameter ratio.
	/// </summary>
	private const double ParameterTolerance = 1e-10;

	/// <summary>
	/// Convergence tolerance on the relative reduction in sum of squared
	/// residuals.
	/// </summary>
	private const double CostTolerance = 1e-14;

	/// <summary>
	/// Relative finite-difference step for the Jacobian: step = 1e-7 ×
	/// max(1, |beta_j|).
	/// </summary>
	private const double JacobianStep = 1e-7;

	/// <summary>
	/// Fits <c>model</c> to the observations (<paramref name="x"/>,
	/// <paramref name="y"/>) starting from <paramref name="start"/>.
	/// </summary>
	/// <param name="x">Independent variable observations.</param>
	/// <param name="y">Observed response values, same length as <paramref name="x"/>.</param>
	/// <param name="start">Initial parameter guess, p elements (p &lt; n).</param>
	/// <param name="model">The model to fit: maps a parameter vector and one x-value to a predicted y.</param>
	/// <param name="parameters">Output: the converged parameter estimate, or the final iterate if the fit failed.</param>
	/// <param name="iterations">Output: the iteration count at termination.</param>
	/// <returns><c>true</c> if converged within <see cref="MaxIterations"/>; <c>false</c> otherwise.</returns>
	public static bool Fit(double[] x, double[] y, double[] start, Func<double[], double, double> model,
		out double[] parameters, out int iterations)
	{
		int n = x.Length;
		int p = start.Length;
		// Start is cloned so that updating beta in place never alters the caller's array.
		double[] beta = (double[])start.Clone();
		double lambda = InitialLambda;
		double currentCost = SumSquaredResiduals(x, y, beta, model);

		iterations = 0;
		for (int iteration = 1; iteration <= MaxIterations; iteration++)
		{
			iterations = iteration;

			// The residual is y - model, so the system solved below is JᵀJ step = Jᵀr and the step
			// is added to beta, not subtracted.
			Vector<double> residual = Vector<double>.Build.Dense(n);
			for (int i = 0; i < n; i++)
				residual[i] = y[i] - model(beta, x[i]);

			Matrix<double> jacobian = Matrix<double>.Build.Dense(n, p);
			for (int j = 0; j < p; j++)
			{
				// The step scales with |beta_j| but never drops below 1e-7, so a parameter at zero
				// still gets a nonzero perturbation.
				double step = JacobianStep * Math.Max(1.0, Math.Abs(beta[j]));
				double[] betaPerturbed = (double[])beta.Clone();
				betaPerturbed[j] += step;
				for (int i = 0; i < n; i++)
					jacobian[i, j] = (model(betaPerturbed, x[i]) - model(beta, x[i])) / step;
			}

			Matrix<double> jt = jacobian.Transpose();
			Matrix<double> normal = jt * jacobian;
			Vector<double> gradient = jt * residual;

			bool improved = false;
			const int dampingSweepLimit = 30;
			// Each iteration tries up to 30 damping values; a singular or non-finite solve only
			// raises lambda and retries.
			for (int sweep = 0; sweep < dampingSweepLimit && !improved; sweep++)
			{
				Matrix<double> damped = normal.Clone();
				for (int j = 0; j < p; j++)
					damped[j, j] += lambda * normal[j, j];

				Vector<double> step;
				try
				{
					step = damped.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(gradient);
				}
				catch (Exception)
				{
					lambda *= LambdaUp;
					continue;
				}
				if (!step.All(v => !double.IsNaN(v) && !double.IsInfinity(v)))
				{
					lambda *= LambdaUp;
					continue;
				}

				double[] betaCandidate = new double[p];
				for (int j = 0; j < p; j++)
					betaCandidate[j] = beta[j] + step[j];
				double candidateCost = SumSquaredResiduals(x, y, betaCandidate, model);

				// Only strict decreases are accepted, so a step that leaves the cost unchanged is
				// treated as a failure and raises lambda.
				if (candidateCost < currentCost)
				{
					double stepNorm = step.L2Norm();
					double betaNorm = Vector<double>.Build.DenseOfArray(beta).L2Norm();
					double costReduction = currentCost - candidateCost;
					beta = betaCandidate;
					currentCost = candidateCost;
					// Lambda is floored at 1e-12 so that repeated successes cannot drive it to
					// zero.
					lambda = Math.Max(lambda / LambdaDown, 1e-12);
					improved = true;
					// Termination: parameter-step convergence AND relative cost-reduction convergence.
					if (stepNorm <= ParameterTolerance * (betaNorm + ParameterTolerance)
						&& costReduction <= CostTolerance * (currentCost + CostTolerance))
					{
						parameters = beta;
						return true;
					}
				}
				else
				{
					lambda *= LambdaUp;
				}
			}

			// When all 30 sweeps fail to lower the cost, the fit stops at once with false and
			// keeps the last accepted beta.
			if (!improved)
			{
				parameters = beta;
				return false;
			}
		}

		parameters = beta;
		return false;
	}

	/// <summary>
	/// Sum of squared residuals, Σ (y_i - model(p, x_i))². Shared by the
	/// Levenberg-Marquardt loop in <see cref="Fit"/> for both the candidate
	/// accept/reject test and the termination criterion.
	/// </summary>
	/// <param name="x">Independent variable observations.</param>
	/// <param name="y">Observed response values, same length as <paramref name="x"/>.</param>
	/// <param name="p">Model parameter vector.</param>
	/// <param name="model">The model: maps a parameter vector and one x-value to a predicted y.</param>
	/// <returns>The sum of squared residuals.</returns>
	private static double SumSquaredResiduals(double[] x, double[] y, double[] p, Func<double[], double, double> model)
	{
		double cost = 0.0;
		for (int i = 0; i < x.Length; i++)
		{
			double residual = y[i] - model(p, x[i]);
			cost += residual * residual;
		}
		return cost;
	}
}
