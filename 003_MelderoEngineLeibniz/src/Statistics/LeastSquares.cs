using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Meldero.Engine.Leibniz.Statistics;

/// <summary>
/// Linear least-squares core: given a design matrix <c>X</c> (n × p) and an
/// operand vector <c>y</c> (length n), [TrySolve] solves the least-squares problem
/// for the coefficient vector <c>beta</c>, along with the coefficient of
/// determination [RSquared] and the fit diagnostic [Mse].
/// </summary>
internal static class LeastSquares
{
	/// <summary>
	/// Solves the (possibly overdetermined) least-squares problem
	/// minimizing ||X·beta - y|| via a thin QR decomposition. Fails with
	/// <c>false</c> and a zero-length <c>beta</c> when <c>X</c> is rank-deficient
	/// (its [Matrix{double}.Rank] falls below the column count) — a singular
	/// normal-equations matrix must not be solved and reported as a valid fit.
	/// </summary>
	/// <param name="x">Design matrix, n rows (observations) × p columns (terms).</param>
	/// <param name="y">Response vector of length n.</param>
	/// <param name="beta">Solved length-p coefficient vector on success.</param>
	/// <returns><c>true</c> on a full-rank, well-posed solve; <c>false</c> if rank-deficient or non-finite.</returns>
	public static bool TrySolve(double[,] x, double[] y, out double[] beta)
	{
		int n = x.GetLength(0);
		int p = x.GetLength(1);
		Matrix<double> design = Matrix<double>.Build.DenseOfArray(x);
		Vector<double> response = Vector<double>.Build.DenseOfArray(y);
		// Rank is checked before solving because a thin QR of a rank-deficient matrix may return a
		// finite but meaningless solution instead of throwing; n < p is caught first, since such a
		// matrix can never reach rank p.
		if (n < p || design.Rank() < p)
		{
			// On failure beta still holds p zeros, so callers must test the return value rather
			// than the length of beta.
			beta = new double[p];
			return false;
		}
		try
		{
			Vector<double> solution = design.QR(QRMethod.Thin).Solve(response);
			beta = solution.ToArray();
		}
		catch (Exception)
		{
			beta = new double[p];
			return false;
		}
		// A solve can succeed yet yield NaN or infinity when X is badly scaled or holds non-finite
		// entries; any such component rejects the whole fit.
		foreach (double value in beta)
		{
			if (double.IsNaN(value) || double.IsInfinity(value))
				return false;
		}
		// Reaching this point already implies n >= p, so this returns true here.
		return n >= p;
	}

	/// <summary>
	/// Builds the n × (degree + 1) Vandermonde design matrix: column k is
	/// x^k, so the fit's coefficients are constant, linear x, quadratic x^2, ...
	/// </summary>
	/// <param name="x">Observation x-values.</param>
	/// <param name="degree">Polynomial degree, at least 0.</param>
	/// <returns>The design matrix.</returns>
	public static double[,] PolynomialDesign(double[] x, int degree)
	{
		int n = x.Length;
		double[,] design = new double[n, degree + 1];
		for (int i = 0; i < n; i++)
		{
			// Powers are built by repeated multiplication, so column 0 is 1.0 even when x[i] is 0;
			// for x = 2, degree 3 the row is 1, 2, 4, 8.
			double power = 1.0;
			for (int k = 0; k <= degree; k++)
			{
				design[i, k] = power;
				power *= x[i];
			}
		}
		return design;
	}

	/// <summary>
	/// Coefficient of determination: 1 − SS_res / SS_tot against the mean of
	/// <paramref name="y"/>. Zero total variance yields 0, not NaN.
	/// </summary>
	/// <param name="y">Observed response values.</param>
	/// <param name="predicted">Fitted values, same length as <paramref name="y"/>.</param>
	/// <returns>The r-squared value.</returns>
	public static double RSquared(double[] y, double[] predicted)
	{
		double mean = Descriptive.MeanOf(y);
		double residualSs = 0.0;
		double totalSs = 0.0;
		for (int i = 0; i < y.Length; i++)
		{
			double residual = y[i] - predicted[i];
			double deviation = y[i] - mean;
			residualSs += residual * residual;
			totalSs += deviation * deviation;
		}
		// A constant response gives SS_tot = 0, and the division would be NaN or infinity, so 0 is
		// returned instead.
		return totalSs == 0.0 ? 0.0 : 1.0 - residualSs / totalSs;
	}

	/// <summary>
	/// Mean squared error of the fit, SS_res / n.
	/// </summary>
	/// <param name="y">Observed response values.</param>
	/// <param name="predicted">Fitted values, same length as <paramref name="y"/>.</param>
	/// <returns>The mean squared residual.</returns>
	public static double Mse(double[] y, double[] predicted)
	{
		double residualSs = 0.0;
		for (int i = 0; i < y.Length; i++)
		{
			double residual = y[i] - predicted[i];
			residualSs += residual * residual;
		}
		// An empty y divides 0 by 0 and returns NaN.
		return residualSs / y.Length;
	}
}
