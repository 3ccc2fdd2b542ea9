using System.Numerics;
using MathNet.Numerics.LinearAlgebra;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Matrices;

/// <summary>
/// The factorisation/spectral matrix routines — LU/QR/SVD/Cholesky, eigenvalues/eigenvectors and FFT/IFFT.
///
/// <c>eigenvectors</c> returns the real-symmetric path's vectors; for a non-symmetric input it returns the
/// real parts of the general eigenvectors when the spectrum is real, and a domain error otherwise
/// (the matrix backing is real).
/// </summary>
internal static class MatrixDecompositions
{
    /// <summary>
    /// Used both as an absolute tolerance for symmetry and as a relative tolerance for the
    /// imaginary parts of eigenvalues.
    /// </summary>
    private const double SymmetryTol = 1e-12;

    /// <summary>
    /// <c>lu(A)</c> — LU with partial pivoting. Wraps the published Math.NET
    /// <see cref="MathNet.Numerics.LinearAlgebra.Double.Factorization.DenseLU"/> factorization;
    /// returns the bag <c>[L, U, P]</c> with the permutation matrix carrying the row swaps so that
    /// <c>P·A = L·U</c>.
    /// </summary>
    public static EngineResult<Value> Lu(IReadOnlyList<Value> args, CancellationToken ct)
    {
        if (!TrySquare(args, "lu", out var a, out var err)) return EngineResult<Value>.Fail(err!);
        var decomposition = MathNetGuard.LuPort.Decompose(a!, ct);
        return EngineResult<Value>.Ok(MatrixValues.MatrixBag(decomposition.L, decomposition.U, decomposition.P));
    }

    /// <summary>
    /// <c>qr(A)</c> — QR decomposition. Wraps Math.NET's
    /// <see cref="MathNet.Numerics.LinearAlgebra.Double.Factorization.DenseQR"/>; returns the bag
    /// <c>[Q, R]</c> with <c>A = QR</c>, <c>Q</c> m×m orthogonal and <c>R</c> m×n upper-triangular.
    /// </summary>
    public static EngineResult<Value> Qr(IReadOnlyList<Value> args, CancellationToken ct)
    {
        // Only the argument kind is checked; non-square matrices are accepted here, unlike in lu.
        if (args[0].Kind != ValueKind.Matrix) return EngineResult<Value>.Fail(MatrixErrors.Domain("qr", "argument must be a matrix"));
        var a = args[0].AsMatrix;
        var decomposition = MathNetGuard.QrPort.Decompose(a, ct);
        return EngineResult<Value>.Ok(MatrixValues.MatrixBag(decomposition.Q, decomposition.R));
    }

    /// <summary>
    /// <c>svd(A)</c> — singular value decomposition. Wraps Math.NET's
    /// <see cref="MathNet.Numerics.LinearAlgebra.Double.Factorization.DenseSvd"/>; returns the bag
    /// <c>[U, S, V]</c> with <c>A = U·S·Vᵀ</c>, <c>U</c> m×m orthogonal, <c>S</c> diagonal m×n with the
    /// singular values <c>σᵢ ≥ 0</c> in decreasing order on the diagonal, <c>V</c> n×n orthogonal.
    /// </summary>
    public static EngineResult<Value> Svd(IReadOnlyList<Value> args, CancellationToken ct)
    {
        if (args[0].Kind != ValueKind.Matrix) return EngineResult<Value>.Fail(MatrixErrors.Domain("svd", "argument must be a matrix"));
        var a = args[0].AsMatrix;
        var decomposition = MathNetGuard.SvdPort.Decompose(a, ct);
        return EngineResult<Value>.Ok(MatrixValues.MatrixBag(decomposition.U, decomposition.S, decomposition.V));
    }

    public static EngineResult<Value> Fft(IReadOnlyList<Value> args, CancellationToken ct) => Transform(args, "fft", false, ct);

    public static EngineResult<Value> Ifft(IReadOnlyList<Value> args, CancellationToken ct) => Transform(args, "ifft", true, ct);

    private static EngineResult<Value> Transform(IReadOnlyList<Value> args, string name, bool inverse, CancellationToken ct)
    {
        if (args[0].Kind != ValueKind.Bag) return EngineResult<Value>.Fail(MatrixErrors.Domain(name, "argument must be a list of numerics"));
        var items = args[0].AsBag;
        var samples = new Complex[items.Count];
        for (var index = 0; index < items.Count; index++)
        {
            if (!NumericValues.IsNumericScalar(items[index]))
                return EngineResult<Value>.Fail(MatrixErrors.Domain(name, $"element {index + 1} is non-numeric"));
            samples[index] = NumericValues.ToComplex(items[index]);
        }
        // Returns the port's raw output without the 1/√n rescaling done in Spectral.Fft.
        var result = inverse ? MathNetGuard.FftPort.Inverse(samples, ct) : MathNetGuard.FftPort.Forward(samples, ct);
        var bag = new List<Value>(result.Length);
        foreach (var c in result) bag.Add(Value.Complex(c));
        return EngineResult<Value>.Ok(Value.Bag(bag));
    }

    /// <summary>
    /// <c>cholesky(A)</c> — Cholesky (the symmetric-positive-definite factorisation). Wraps the
    /// published Math.NET <see cref="MathNet.Numerics.LinearAlgebra.Double.Factorization.DenseCholesky"/>
    /// factorization; returns the lower-triangular factor <c>L</c>. An input that is not
    /// symmetric-positive-definite yields a domain error.
    /// </summary>
    public static EngineResult<Value> Cholesky(IReadOnlyList<Value> args, CancellationToken ct)
    {
        if (!TrySquare(args, "cholesky", out var a, out var err)) return EngineResult<Value>.Fail(err!);
        try
        {
            // Only CholeskyFailedException becomes a domain error; any other exception propagates.
            var l = MathNetGuard.WrappedDecompositions.Cholesky(a!, ct);
            return EngineResult<Value>.Ok(MatrixValues.MatrixBag(l));
        }
        catch (MathNetGuard.CholeskyFailedException)
        {
            return EngineResult<Value>.Fail(new EngineError(MatrixErrors.DomainError, ErrorSeverity.Error,
                new Dictionary<string, object> { ["function"] = "cholesky", ["input"] = "matrix", ["hint"] = "Matrix must be symmetric positive-definite" },
                MatrixErrors.Source));
        }
    }

    /// <summary>
    /// <c>eigenvalues(A)</c> / <c>eigenvectors(A)</c> — spectral decomposition. A symmetric matrix takes the
    /// <b>real-symmetric</b> path; an <b>asymmetric</b> matrix takes the general path, whose eigenvalues
    /// may be complex.
    /// </summary>
    public static EngineResult<Value> Eigenvalues(IReadOnlyList<Value> args, CancellationToken ct)
    {
        if (!TrySquare(args, "eigenvalues", out var a, out var err)) return EngineResult<Value>.Fail(err!);
        // Symmetry decides the path: the symmetric solver yields real eigenvalues, the general one
        // possibly complex.
        if (IsSymmetric(a!)) return EngineResult<Value>.Ok(MatrixValues.RealBag(MathNetGuard.SymmetricEigenPort.Decompose(a!, ct).Eigenvalues));
        var (lambda, _) = MathNetGuard.WrappedDecompositions.NonSymmetricEigen(a!, ct);
        return EngineResult<Value>.Ok(MatrixValues.SpectrumBag(lambda));
    }

    public static EngineResult<Value> Eigenvectors(IReadOnlyList<Value> args, CancellationToken ct)
    {
        if (!TrySquare(args, "eigenvectors", out var a, out var err)) return EngineResult<Value>.Fail(err!);
        if (IsSymmetric(a!)) return EngineResult<Value>.Ok(MatrixValues.Matrix(MathNetGuard.SymmetricEigenPort.Decompose(a!, ct).Eigenvectors));
        var (lambda, vectors) = MathNetGuard.WrappedDecompositions.NonSymmetricEigen(a!, ct);
        // The engine's matrix backing is real-double; fail only when at least one
        // eigenvalue has a non-trivial imaginary part. The all-real case
        // (e.g. upper-triangular with distinct diagonals — real spectrum, real
        // eigenvectors) resolves cleanly into a real-valued matrix.
        var anyComplex = lambda.Any(z => Math.Abs(z.Imaginary) > SymmetryTol * Math.Max(1.0, z.Magnitude));
        // The real parts are copied before the complex check, even when the result is discarded.
        var realDense = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(a!.RowCount, a.RowCount);
        for (var i = 0; i < a.RowCount; i++)
            for (var j = 0; j < a.RowCount; j++)
                realDense[i, j] = vectors[i, j].Real;

        return anyComplex
            ? EngineResult<Value>.Fail(MatrixErrors.Domain("eigenvectors", "matrix has complex eigenvectors; v1 matrix backing is real (use eigenvalues for the complex spectrum)"))
            : EngineResult<Value>.Ok(MatrixValues.Matrix(realDense));
    }

    /// <summary>True when the matrix is numerically symmetric (within <see cref="SymmetryTol"/>) — the precondition on the
    /// real-symmetric eigenpath used by eigenvalues/eigenvectors.</summary>
    private static bool IsSymmetric(MathNet.Numerics.LinearAlgebra.Matrix<double> a)
    {
        var n = a.RowCount;
        for (var i = 0; i < n; i++)
            for (var j = i + 1; j < n; j++)
                if (Math.Abs(a[i, j] - a[j, i]) > SymmetryTol) return false;
        return true;
    }

    private static bool TrySquare(IReadOnlyList<Value> args, string name, out MathNet.Numerics.LinearAlgebra.Matrix<double>? a, out EngineError? err)
    {
        a = null; err = null;
        // Only args[0] is read; an empty args list throws instead of returning a domain error.
        if (args[0].Kind != ValueKind.Matrix) { err = MatrixErrors.Domain(name, "argument must be a matrix"); return false; }
        a = args[0].AsMatrix;
        if (a.RowCount != a.ColumnCount) { err = MatrixErrors.Domain(name, $"matrix must be square, got {a.RowCount}x{a.ColumnCount}"); return false; }
        return true;
    }
}
