using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Meldero.Engine.Leibniz.Statistics;

/// <summary>
/// Multivariate statistics: <c>corr_matrix</c> and <c>cov_matrix</c> as
/// n × n Bags of Bags; <c>reg_multi</c> (OLS) and <c>predict_multi</c>;
/// <c>reg_logit</c> (IRLS, Newton-Raphson via MathNet QR, 100-iteration
/// hard cap) and <c>predict_logit</c>.
/// </summary>
internal static class Multivariate
{
	/// <summary>
	/// Reads every element of <paramref name="v"/> as one predictor column,
	/// requiring all columns to be Bag-of-Real and equal-length.
	/// </summary>
	/// <param name="v">Bag of column Bags.</param>
	/// <param name="function">Enclosing function name, for error messages.</param>
	/// <param name="minColumns">Minimum acceptable column count.</param>
	/// <param name="columns">Output: the read columns, in order.</param>
	/// <param name="error">Output: an <see cref="EngineError"/> on failure, else <c>null</c>.</param>
	/// <returns><c>true</c> on success; <c>false</c> with <paramref name="error"/> set otherwise.</returns>
	private static bool ReadColumns(Value v, string function, int minColumns,
		out List<double[]> columns, out EngineError? error)
	{
		columns = new List<double[]>();
		if (v.Kind is not ValueKind.Bag)
		{
			error = StatisticsErrors.Domain(function, "expected a Bag of column Bags");
			return false;
		}
		IReadOnlyList<Value> outer = v.AsBag;
		if (outer.Count < minColumns)
		{
			error = StatisticsErrors.Domain(function, $"needs at least {minColumns} columns");
			return false;
		}
		// The first column fixes the expected length, and every later column is compared against
		// it.
		int? columnLength = null;
		foreach (Value column in outer)
		{
			if (!StatisticsValues.TryReadBag(column, function, out double[] data, out EngineError? readError))
			{
				error = readError;
				return false;
			}
			if (columnLength == null)
				columnLength = data.Length;
			else if (data.Length != columnLength.Value)
			{
				error = StatisticsErrors.Dimension(
					$"{function}: columns differ in length ({columnLength.Value} vs {data.Length})");
				return false;
			}
			columns.Add(data);
		}
		error = null;
		return true;
	}

	/// <summary>
	/// corr_matrix: the n × n Pearson correlation matrix of n predictor
	/// columns, as a Bag of n Bags of (n) Reals. Each column must hold at
	/// least two elements. Every entry comes from [TwoVariable.TryPearson].
	/// </summary>
	/// <param name="args">First argument: a Bag holding one Bag-of-Real per predictor column (n ≥ 2).</param>
	/// <returns>The symmetric correlation matrix as a Bag of n row-Bags.</returns>
	public static EngineResult<Value> CorrMatrix(IReadOnlyList<Value> args)
	{
		return Matrix(args, "corr_matrix", correlation: true);
	}

	/// <summary>
	/// cov_matrix: the n × n sample covariance matrix of n predictor columns
	/// (n-1 denominator), as a Bag of n Bags of Reals.
	/// </summary>
	/// <param name="args">First argument: a Bag holding one Bag-of-Real per predictor column (n ≥ 2).</param>
	/// <returns>The symmetric covariance matrix as a Bag of n row-Bags.</returns>
	public static EngineResult<Value> CovMatrix(IReadOnlyList<Value> args)
	{
		return Matrix(args, "cov_matrix", correlation: false);
	}

	/// <summary>
	/// Shared symmetric n × n pairwise-matrix core for corr_matrix
	/// (<c>correlation: true</c>) and cov_matrix (<c>correlation: false</c>).
	/// </summary>
	/// <param name="args">First argument: a Bag holding one Bag-of-Real per predictor column (n ≥ 2).</param>
	/// <param name="name">Calling function name, for diagnostics.</param>
	/// <param name="correlation">Whether to compute correlations (else covariances).</param>
	/// <returns>The symmetric matrix as a Bag of n row-Bags.</returns>
	private static EngineResult<Value> Matrix(IReadOnlyList<Value> args, string name, bool correlation)
	{
		if (!ReadColumns(args[0], name, 2, out List<double[]> columns, out EngineError? error))
			return EngineResult<Value>.Fail(error!);
		// Columns all share one length, so checking the first covers every column.
		if (columns[0].Length < 2)
			return EngineResult<Value>.Fail(StatisticsErrors.Domain(name, "each column needs at least 2 elements"));

		int n = columns.Count;
		List<Value> rows = new(n);
		for (int i = 0; i < n; i++)
		{
			List<Value> cells = new(n);
			for (int j = 0; j < n; j++)
			{
				double entry;
				// Both branches fill the full n × n grid, diagonal included, rather than mirroring
				// one triangle, so each symmetric pair is computed twice.
				if (correlation)
				{
					if (!TwoVariable.TryPearson(columns[i], columns[j], name, out entry, out EngineError? pearsonError))
						return EngineResult<Value>.Fail(pearsonError!);
				}
				else
				{
					entry = SampleCovariance(columns[i], columns[j]);
				}
				cells.Add(StatisticsValues.Real(entry));
			}
			rows.Add(Value.Bag(cells));
		}
		return EngineResult<Value>.Ok(Value.Bag(rows));
	}

	/// <summary>
	/// reg_multi: an OLS fit of the predictor columns (first argument, a Bag
	/// of column Bags) against the response column (second argument), with an
	/// intercept term. The result is a Bag of six slots: the coefficient Bag
	/// (intercept followed by one coefficient per predictor), r2, adjusted_r2,
	/// mse (residual sum of squares over the residual degrees of freedom),
	/// f_statistic and p_value.
	/// </summary>
	/// <param name="args">[Bag of predictor columns, response column] (all Bags of Real).</param>
	/// <returns>The six-slot result Bag, or a dimension/domain failure.</returns>
	public static EngineResult<Value> RegMulti(IReadOnlyList<Value> args)
	{
		if (!ReadColumns(args[0], "reg_multi", 1, out List<double[]> predictors, out EngineError? columnError))
			return EngineResult<Value>.Fail(columnError!);
		if (!StatisticsValues.TryReadBag(args[1], "reg_multi", out double[] response, out EngineError? responseError))
			return EngineResult<Value>.Fail(responseError!);
		int n = response.Length;
		int totalPredictors = predictors.Count;
		if (predictors[0].Length != n)
		{
			return EngineResult<Value>.Fail(StatisticsErrors.Dimension(
				$"reg_multi: predictor length {predictors[0].Length} != response length {n}"));
		}
		// At least totalPredictors + 2 observations are required, so the residual degrees of
		// freedom n - p - 1 used below for adjusted r2, mse and the F test is always at least 1.
		if (n <= totalPredictors + 1)
			return EngineResult<Value>.Fail(StatisticsErrors.Domain("reg_multi", "need more observations than predictors + 1"));

		double[,] design = new double[n, totalPredictors + 1];
		for (int i = 0; i < n; i++)
		{
			// Column 0 is the constant intercept term, so beta[0] is the intercept and beta[j + 1]
			// belongs to predictor j.
			design[i, 0] = 1.0;
			for (int j = 0; j < totalPredictors; j++)
				design[i, j + 1] = predictors[j][i];
		}
		// Collinear predictors, or a predictor constant enough to duplicate the intercept column,
		// make the design rank-deficient, and this path reports that.
		if (!LeastSquares.TrySolve(design, response, out double[] beta))
			return EngineResult<Value>.Fail(StatisticsErrors.Domain("reg_multi", "predictors are perfectly collinear (singular design matrix)"));

		double[] fitted = new double[n];
		for (int i = 0; i < n; i++)
		{
			double sum = 0.0;
			for (int k = 0; k <= totalPredictors; k++)
				sum += beta[k] * design[i, k];
			fitted[i] = sum;
		}
		double r2 = LeastSquares.RSquared(response, fitted);
		// With 3 predictors and n = 20, r2 = 0.9 gives 1 - 0.1 · 19 / 16 = 0.88125.
		double adjustedR2 = 1.0 - (1.0 - r2) * (n - 1) / (n - totalPredictors - 1);
		double residualSs = 0.0;
		double totalSs = 0.0;
		double meanY = Descriptive.MeanOf(response);
		for (int i = 0; i < n; i++)
		{
			residualSs += (response[i] - fitted[i]) * (response[i] - fitted[i]);
			totalSs += (response[i] - meanY) * (response[i] - meanY);
		}
		// This mse divides by the residual degrees of freedom, unlike LeastSquares.Mse, which
		// divides by n.
		double mse = residualSs / (n - totalPredictors - 1);
		double dfModel = totalPredictors;
		double dfResidual = n - totalPredictors - 1;
		double meanSquareModel = (totalSs - residualSs) / dfModel;
		// A perfect fit has zero residual variance; F is then set to infinity rather than dividing
		// by zero.
		double fStatistic = mse == 0.0 ? double.PositiveInfinity : meanSquareModel / mse;
		// An infinite F maps to p = 0; F <= 0, which happens when the fit explains no variance,
		// maps to p = 1; otherwise p is the upper tail of the F distribution.
		double pValue = double.IsInfinity(fStatistic) || fStatistic <= 0.0
			? (fStatistic <= 0.0 ? 1.0 : 0.0)
			: 1.0 - FisherSnedecor.CDF(dfModel, dfResidual, fStatistic);

		List<Value> coefficients = beta.Select(b => StatisticsValues.Real(b)).ToList();
		return EngineResult<Value>.Ok(Value.Bag(new List<Value>()
		{
			Value.Bag(coefficients),
			StatisticsValues.Real(r2),
			StatisticsValues.Real(adjustedR2),
			StatisticsValues.Real(mse),
			StatisticsValues.RealOrMissing(fStatistic),
			StatisticsValues.RealOrMissing(pValue),
		}));
	}

	/// <summary>
	/// predict_multi: applies a fitted <see cref="RegMulti"/> coefficient
	/// vector to a single new observation. <c>args[0]</c> is the
	/// <see cref="RegMulti"/> result, whose first slot is the coefficient Bag
	/// (intercept + n coefficients); <c>args[1]</c> is the new observation's
	/// n predictor values in the same order. Returns intercept + sum over i of
	/// (coefficients[i+1] · x[i]).
	/// </summary>
	/// <param name="args">[statistics result, observation Bag of n Reals].</param>
	/// <returns>The predicted response, or a dimension/domain failure.</returns>
	public static EngineResult<Value> PredictMulti(IReadOnlyList<Value> args)
	{
		if (args[0].Kind is not ValueKind.Bag || args[0].AsBag.Count == 0 || args[0].AsBag[0].Kind is not ValueKind.Bag)
			return EngineResult<Value>.Fail(StatisticsErrors.Domain("predict_multi", "first argument must be a reg_multi result"));
		IReadOnlyList<Value> stats = args[0].AsBag[0].AsBag;
		if (!StatisticsValues.TryReadBag(args[1], "predict_multi", out double[] observation, out EngineError? observationError))
			return EngineResult<Value>.Fail(observationError!);
		// The coefficient Bag has one more slot than there are predictors, for the intercept.
		if (observation.Length != stats.Count - 1)
		{
			return EngineResult<Value>.Fail(StatisticsErrors.Dimension(
				$"predict_multi: expected {stats.Count - 1} predictor values, got {observation.Length}"));
		}
		// Coefficients are read back through AsDecimal, so only slots holding decimals are
		// accepted here.
		double prediction = (double)stats[0].AsDecimal;
		for (int i = 0; i < observation.Length; i++)
			prediction += (double)stats[i + 1].AsDecimal * observation[i];
		return StatisticsValues.Scalar(prediction, "predict_multi");
	}

	/// <summary>
	/// reg_logit: binary logistic regression via iteratively reweighted
	/// least squares, i.e. Newton-Raphson with the Fisher information matrix
	/// (<c>Xᵀ W X</c>, solved via MathNet QR). Iteration stops when the
	/// coefficient step's L2 norm falls below <c>1e-10</c> or after 100
	/// iterations. The response must contain only 0 and 1. Non-convergence
	/// fails with a convergence error. The result is a Bag of five slots: the
	/// coefficient Bag (intercept first), log-likelihood, AIC, BIC and the
	/// iteration count.
	/// </summary>
	/// <param name="args">[Bag of predictor columns, two-valued response column].</param>
	/// <returns>The five-slot logistic result Bag, or a domain/convergence failure.</returns>
	public static EngineResult<Value> RegLogit(IReadOnlyList<Value> args)
	{
		if (!ReadColumns(args[0], "reg_logit", 1, out List<double[]> predictors, out EngineError? columnError))
			return EngineResult<Value>.Fail(columnError!);
		if (!StatisticsValues.TryReadBag(args[1], "reg_logit", out double[] response, out EngineError? responseError))
			return EngineResult<Value>.Fail(responseError!);
		int n = response.Length;
		int p = predictors.Count;
		if (predictors[0].Length != n)
		{
			return EngineResult<Value>.Fail(StatisticsErrors.Dimension(
				$"reg_logit: predictor length {predictors[0].Length} != response length {n}"));
		}
		foreach (double y in response)
		{
			// Only exact 0.0 and 1.0 pass; values such as 0.5 or 2 are rejected before fitting.
			if (y != 0.0 && y != 1.0)
				return EngineResult<Value>.Fail(StatisticsErrors.Domain("reg_logit", "response values must all be 0 or 1"));
		}

		Matrix<double> design = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n, p + 1);
		for (int i = 0; i < n; i++)
		{
			design[i, 0] = 1.0;
			for (int j = 0; j < p; j++)
				design[i, j + 1] = predictors[j][i];
		}

		// Iteration starts from all-zero coefficients, so every first-pass probability is 0.5 and
		// every weight is 0.25.
		Vector<double> beta = Vector<double>.Build.Dense(p + 1);
		int iterations = 0;
		bool converged = false;
		for (int it = 1; it <= 100; it++)
		{
			iterations = it;
			Vector<double> eta = design * beta;
			Vector<double> probability = Vector<double>.Build.Dense(n);
			Vector<double> weight = Vector<double>.Build.Dense(n);
			Vector<double> workingResponse = Vector<double>.Build.Dense(n);
			for (int i = 0; i < n; i++)
			{
				double q = Sigmoid(eta[i]);
				// Clamping keeps w = q(1 - q) at least about 1e-12, so the division in the working
				// response never hits zero even when eta saturates the sigmoid.
				q = Math.Min(Math.Max(q, 1e-12), 1.0 - 1e-12);
				probability[i] = q;
				double w = q * (1.0 - q);
				weight[i] = w;
				// This is the IRLS working response z = eta + (y - q) / w; solving (Xᵀ W X) beta =
				// Xᵀ W z is one Newton step.
				workingResponse[i] = eta[i] + (response[i] - q) / w;
			}
			// Forming a dense n × n diagonal matrix costs O(n²) memory for each iteration.
			Matrix<double> weightedDesign = design.Transpose() * MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfDiagonalVector(weight);
			Matrix<double> information = weightedDesign * design;
			Vector<double> rhs = weightedDesign * workingResponse;

			Vector<double> beta_new;
			try
			{
				// Perfectly separated data drive weights toward the clamp floor and the
				// information matrix toward singular; a throw here is reported as non-convergence.
				beta_new = information.QR(QRMethod.Thin).Solve(rhs);
			}
			catch (Exception)
			{
				return EngineResult<Value>.Fail(StatisticsErrors.Convergence("reg_logit IRLS", iterations));
			}
			if (beta_new.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
				return EngineResult<Value>.Fail(StatisticsErrors.Convergence("reg_logit IRLS", iterations));

			// Convergence is judged on the absolute step length, not a relative one, so very large
			// coefficients need proportionally tighter agreement.
			double step = (beta_new - beta).L2Norm();
			beta = beta_new;
			if (step < 1e-10)
			{
				converged = true;
				break;
			}
		}
		// Hitting 100 iterations without a step below 1e-10 fails instead of returning the last
		// iterate.
		if (!converged)
			return EngineResult<Value>.Fail(StatisticsErrors.Convergence("reg_logit IRLS", iterations));

		double logLikelihood = 0.0;
		Vector<double> finalEta = design * beta;
		for (int i = 0; i < n; i++)
		{
			double q = Sigmoid(finalEta[i]);
			// The same clamp keeps Math.Log finite when a fitted probability rounds to 0 or 1.
			q = Math.Min(Math.Max(q, 1e-12), 1.0 - 1e-12);
			logLikelihood += response[i] * Math.Log(q) + (1.0 - response[i]) * Math.Log(1.0 - q);
		}
		// The parameter count includes the intercept, so with 2 predictors, logL = -10 and n = 50,
		// AIC = 26 and BIC = 20 + 3·ln 50 ≈ 31.74.
		int slots = p + 1;
		double aic = -2.0 * logLikelihood + 2.0 * slots;
		double bic = -2.0 * logLikelihood + slots * Math.Log(n);

		List<Value> coefficients = beta.ToArray().Select(b => StatisticsValues.Real(b)).ToList();
		return EngineResult<Value>.Ok(Value.Bag(new List<Value>()
		{
			Value.Bag(coefficients),
			StatisticsValues.Real(logLikelihood),
			StatisticsValues.Real(aic),
			StatisticsValues.Real(bic),
			Value.Decimal(iterations),
		}));
	}

	/// <summary>
	/// predict_logit: applies a fitted <see cref="RegLogit"/> coefficient
	/// vector to a single new observation and returns the predicted
	/// probability in [0, 1] (sigmoid of intercept + Σ coefficients[i+1]·x[i]).
	/// <c>args[0]</c> is the <see cref="RegLogit"/> result, whose first slot is
	/// the coefficient Bag, exactly like <see cref="PredictMulti"/>.
	/// </summary>
	/// <param name="args">[logit result, observation Bag of n Reals].</param>
	/// <returns>Scalar probability in [0, 1], or a dimension/domain failure.</returns>
	public static EngineResult<Value> PredictLogit(IReadOnlyList<Value> args)
	{
		if (args[0].Kind is not ValueKind.Bag || args[0].AsBag.Count == 0 || args[0].AsBag[0].Kind is not ValueKind.Bag)
			return EngineResult<Value>.Fail(StatisticsErrors.Domain("predict_logit", "first argument must be a reg_logit result"));
		IReadOnlyList<Value> stats = args[0].AsBag[0].AsBag;
		if (!StatisticsValues.TryReadBag(args[1], "predict_logit", out double[] observation, out EngineError? observationError))
			return EngineResult<Value>.Fail(observationError!);
		if (observation.Length != stats.Count - 1)
		{
			return EngineResult<Value>.Fail(StatisticsErrors.Dimension(
				$"predict_logit: expected {stats.Count - 1} predictor values, got {observation.Length}"));
		}
		double eta = (double)stats[0].AsDecimal;
		for (int i = 0; i < observation.Length; i++)
			eta += (double)stats[i + 1].AsDecimal * observation[i];
		return StatisticsValues.Scalar(Sigmoid(eta), "predict_logit");
	}

	/// <summary>Logistic sigmoid, 1 / (1 + exp(-z)).</summary>
	/// <param name="z">Linear predictor.</param>
	/// <returns>The sigmoid output in (0, 1).</returns>
	private static double Sigmoid(double z)
	{
		// For very negative z, Exp overflows to infinity and the result is 0, not NaN.
		return 1.0 / (1.0 + Math.Exp(-z));
	}

	/// <summary>Sample covariance of <paramref name="a"/> and <paramref name="b"/> (n-1 denominator), the shared core for <see cref="CovMatrix"/>.</summary>
	/// <param name="a">First column, length &gt; 1.</param>
	/// <param name="b">Second column, same length as <paramref name="a"/>.</param>
	/// <returns>The sample covariance.</returns>
	private static double SampleCovariance(double[] a, double[] b)
	{
		double? meanA = Descriptive.MeanOf(a);
		double? meanB = Descriptive.MeanOf(b);
		// The columns reaching here hold at least two elements, so the means are taken to be
		// present.
		double meanAValue = meanA!.Value;
		double meanBValue = meanB!.Value;
		double sum = 0.0;
		for (int i = 0; i < a.Length; i++)
			sum += (a[i] - meanAValue) * (b[i] - meanBValue);
		return sum / (a.Length - 1);
	}
}
