/*
 * Implements the engine's matrix built-ins on MathNet dense double matrices. Most public methods
 * take the raw argument list, check kinds, shapes and numeric domains themselves, and return
 * either a wrapped matrix or scalar or a failure built by MatrixErrors. Decompositions come from
 * LuPort and SvdPort. The private helpers turn them into pivot checks, triangular solves,
 * numerical rank and the row-echelon tolerance, each using the same form: machine epsilon times a
 * size times a magnitude. The class holds only constants, so no state carries from one call to the
 * next.
 */
using System.Numerics;
using System.Threading;
using MathNet.Numerics.LinearAlgebra;
using Meldero.Engine.Leibniz.MathNetGuard;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Matrices;

/// <summary>
/// The Leibniz matrix operations. Every procedure is stateless, validates its
/// arguments, and returns an <see cref="EngineResult{T}"/> — invalid operations produce real
/// diagnostics, never success stubs.
/// </summary>
internal static class MatrixOps
{
    public const string Category = "matrix";

    /// <summary>Absolute singularity tolerance factor for pivot/rank decisions (scaled by size
    /// and magnitude).</summary>
    private const double MachineEpsilon = 2.220446049250313e-16;

    // ---- construction & inspection -------------------------------------

    /// <summary>MATRIX(Bag of Bag rows).</summary>
    public static EngineResult<Value> Construct(IReadOnlyList<Value> args) =>
        MatrixValues.Construct(args[0]);

    /// <summary>IDENTITY(n) — n×n identity, n a positive integer.</summary>
    public static EngineResult<Value> Identity(IReadOnlyList<Value> args)
    {
        // TryToInteger must succeed before n is compared, so a non-integer fails here, as do 0 and
        // negative values; none of them yields an empty matrix.
        if (!NumericValues.TryToInteger(args[0], out BigInteger n) || n < 1)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("identity", "n must be an integer >= 1"));
        }

        // The check runs in BigInteger, so n*n cannot overflow. Bounding the element count by
        // Array.MaxLength also keeps n well inside int for the cast below. For example, n = 50000
        // gives 2.5e9 elements and is rejected.
        if (n * n > Array.MaxLength)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("identity", "n exceeds the maximum matrix size"));
        }

        int size = (int)n;
        return EngineResult<Value>.Ok(MatrixValues.Matrix(Matrix<double>.Build.DenseIdentity(size)));
    }

    /// <summary>ALLOC(rows, cols) — zero matrix of the given positive dimensions.</summary>
    public static EngineResult<Value> Alloc(IReadOnlyList<Value> args)
    {
        // Short-circuit evaluation means cols is parsed only after rows has passed. Either failure
        // returns the same combined message.
        if (!NumericValues.TryToInteger(args[0], out BigInteger rows) || rows < 1
            || !NumericValues.TryToInteger(args[1], out BigInteger cols) || cols < 1)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("alloc", "dimensions must be integers >= 1"));
        }

        // The product of the two BigInteger dimensions is checked before casting, so 100000 x
        // 100000 fails here instead of wrapping around in int arithmetic. Passing the check also
        // keeps each dimension within int.
        if (rows * cols > Array.MaxLength)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("alloc", "dimensions exceed the maximum matrix size"));
        }

        // Build.Dense without an initial value gives an all-zero matrix of the requested shape.
        return EngineResult<Value>.Ok(MatrixValues.Matrix(Matrix<double>.Build.Dense((int)rows, (int)cols)));
    }

    /// <summary>FILL(scalar, matrix) — same dimensions as the target, filled with the scalar.</summary>
    public static EngineResult<Value> Fill(IReadOnlyList<Value> args)
    {
        // Only the shape of the second argument is used; its values are never read, and a new
        // matrix is built from the target's row and column counts.
        if (!MatrixValues.TryToDouble(args[0], out double fillValue))
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("fill", "scalar is non-numeric"));
        }

        if (args[1].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("fill", "second argument must be a matrix"));
        }

        Matrix<double> target = args[1].AsMatrix;
        return EngineResult<Value>.Ok(MatrixValues.Matrix(Matrix<double>.Build.Dense(target.RowCount, target.ColumnCount, fillValue)));
    }

    /// <summary>ACCESS(matrix, i, j) — 1-based element access.</summary>
    public static EngineResult<Value> Access(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("access", "first argument must be a matrix"));
        }

        Matrix<double> m = args[0].AsMatrix;
        // Both indices must convert to integers before any bounds test. They stay BigInteger so a
        // huge index is caught by the bounds test instead of overflowing a cast.
        if (!NumericValues.TryToInteger(args[1], out BigInteger rNat) || !NumericValues.TryToInteger(args[2], out BigInteger cNat))
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("access", "indices must be integers"));
        }

        // Indices are 1-based and may equal the dimension. For a 2x3 matrix, [2,3] is valid and
        // maps to m[1,2], while [0,1] and [3,1] fail with the shape in the message.
        if (rNat < 1 || rNat > m.RowCount || cNat < 1 || cNat > m.ColumnCount)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain(
                "access",
                $"index [{rNat},{cNat}] out of bounds for {m.RowCount}x{m.ColumnCount}"));
        }

        int r = (int)rNat - 1;
        int c = (int)cNat - 1;

        // The element goes through MatrixValues.Scalar with the operation name, so a failed
        // conversion to a scalar value is returned as that call's own result.
        return MatrixValues.Scalar(m[r, c], "access");
    }

    /// <summary>DIM(matrix) — the two-element list [rows, cols].</summary>
    public static EngineResult<Value> Dim(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("dim", "argument must be a matrix"));
        }

        Matrix<double> m = args[0].AsMatrix;
        // Both counts are returned as arbitrary-precision integer values in a two-element bag,
        // rows first.
        return EngineResult<Value>.Ok(Value.Bag(new List<Value>
        {
            Value.BigInteger(m.RowCount),
            Value.BigInteger(m.ColumnCount),
        }));
    }

    // ---- Tier-1 elementary operations ----------------------------------

    /// <summary>AUGMENT(A, B) — horizontal concatenation [A | B]; needs equal row counts.</summary>
    public static EngineResult<Value> Augment(IReadOnlyList<Value> args)
    {
        // Shape rules are checked only after both arguments are known to be matrices.
        if (!TryTwoMatrices(args, "augment", out Matrix<double> a, out Matrix<double> b, out EngineError? err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        if (a.RowCount != b.RowCount)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Dimension(
                $"augment: row counts differ ({a.RowCount} vs {b.RowCount})"));
        }

        // The result width is the sum of both widths. For a 2x2 A and a 2x1 B the result is 2x3,
        // and B's single column is written at column index 2.
        Matrix<double> result = Matrix<double>.Build.Dense(a.RowCount, a.ColumnCount + b.ColumnCount);
        result.SetSubMatrix(0, 0, a);
        result.SetSubMatrix(0, a.ColumnCount, b);
        return EngineResult<Value>.Ok(MatrixValues.Matrix(result));
    }

    /// <summary>ADD / + — elementwise; matching shapes.</summary>
    public static EngineResult<Value> Add(IReadOnlyList<Value> args) =>
        ElementwiseBinary(args, "add", (x, y) => x + y, requireSameShape: true);

    /// <summary>SUB / - — elementwise; matching shapes.</summary>
    public static EngineResult<Value> Subtract(IReadOnlyList<Value> args) =>
        ElementwiseBinary(args, "subtract", (x, y) => x - y, requireSameShape: true);

    /// <summary>MUL / * — true matrix product; inner dimensions must agree (never an elementwise
    /// fallback).</summary>
    public static EngineResult<Value> Multiply(IReadOnlyList<Value> args)
    {
        if (!TryTwoMatrices(args, "multiply", out Matrix<double> a, out Matrix<double> b, out EngineError? err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        // A is m×k and B must be k×p, giving m×p. A 2x3 times a 3x4 yields 2x4, while a 2x3 times
        // a 2x3 fails here rather than being treated as elementwise.
        if (a.ColumnCount != b.RowCount)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Dimension(
                $"multiply: inner dimensions differ ({a.RowCount}x{a.ColumnCount} times {b.RowCount}x{b.ColumnCount})"));
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(a * b));
    }

    /// <summary>SCALAR_MULTIPLY — matrix * scalar.</summary>
    public static EngineResult<Value> ScalarMultiply(IReadOnlyList<Value> args)
    {
        // The scalar and the matrix may come in either order; TryScalarAndMatrix decides which
        // argument is which.
        if (!TryScalarAndMatrix(args, "scalar_multiply", out double scalar, out Matrix<double> m, out EngineError? err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(m.Multiply(scalar)));
    }

    /// <summary>SCALAR_DIVIDE — matrix / scalar (non-zero).</summary>
    public static EngineResult<Value> ScalarDivide(IReadOnlyList<Value> args)
    {
        // Unlike scalar multiplication, the order is fixed here: matrix first, divisor second.
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("scalar_divide", "first argument must be a matrix"));
        }

        if (!MatrixValues.TryToDouble(args[1], out double scalar))
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("scalar_divide", "divisor must be numeric"));
        }

        // The comparison is exact, and negative zero also compares equal, so both signed zeros
        // fail while tiny nonzero divisors are accepted.
        if (scalar == 0.0)
        {
            return EngineResult<Value>.Fail(MatrixErrors.DivisionByZero("matrix / 0"));
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(args[0].AsMatrix.Divide(scalar)));
    }

    /// <summary>ELEM_MUL — elementwise (Hadamard) product; matching shapes.</summary>
    public static EngineResult<Value> ElemMul(IReadOnlyList<Value> args) =>
        ElementwiseBinary(args, "ELEM_MUL", (x, y) => x * y, requireSameShape: true);

    /// <summary>ELEM_DIV — elementwise quotient; matching shapes, non-zero divisors.</summary>
    public static EngineResult<Value> ElemDiv(IReadOnlyList<Value> args)
    {
        if (!TryTwoMatrices(args, "ELEM_DIV", out Matrix<double> a, out Matrix<double> b, out EngineError? err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        if (a.RowCount != b.RowCount || a.ColumnCount != b.ColumnCount)
        {
            return EngineResult<Value>.Fail(ShapeMismatch("ELEM_DIV", a, b));
        }

        Matrix<double> result = Matrix<double>.Build.Dense(a.RowCount, a.ColumnCount);
        // Elements are scanned row by row, so the first zero divisor in row-major order stops the
        // operation. It is reported with 1-based coordinates, and no partial result is returned.
        for (int i = 0; i < a.RowCount; i++)
        {
            for (int j = 0; j < a.ColumnCount; j++)
            {
                double divisor = b[i, j];
                if (divisor == 0.0)
                {
                    return EngineResult<Value>.Fail(MatrixErrors.DivisionByZero(
                        $"ELEM_DIV element [{i + 1},{j + 1}]"));
                }

                result[i, j] = a[i, j] / divisor;
            }
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(result));
    }

    /// <summary>ELEM_POW — elementwise power; the exponent is a scalar or a matching-shape
    /// matrix. Fractional/negative exponents of negative bases are real issues (NaN), surfaced
    /// as a domain error rather than a silent stub.</summary>
    public static EngineResult<Value> ElemPow(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("ELEM_POW", "first argument must be a matrix"));
        }

        Matrix<double> a = args[0].AsMatrix;
        // A matrix exponent is applied position by position and must match A's shape. Any other
        // argument must convert to a single number that is used for every element.
        if (args[1].Kind == ValueKind.Matrix)
        {
            Matrix<double> b = args[1].AsMatrix;
            if (a.RowCount != b.RowCount || a.ColumnCount != b.ColumnCount)
            {
                return EngineResult<Value>.Fail(ShapeMismatch("ELEM_POW", a, b));
            }

            // The lambda captures b, so ElemPowApply reads the matching exponent at each (i, j).
            return ElemPowApply(a, (i, j) => b[i, j]);
        }

        if (!MatrixValues.TryToDouble(args[1], out double exponent))
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("ELEM_POW", "exponent must be numeric or a matrix"));
        }

        return ElemPowApply(a, (_, _) => exponent);
    }

    /// <summary>
    /// Holds the loop shared by both exponent forms. exponentAt supplies the exponent for position
    /// (i, j), and the first NaN stops the whole operation.
    /// </summary>
    private static EngineResult<Value> ElemPowApply(Matrix<double> a, Func<int, int, double> exponentAt)
    {
        Matrix<double> result = Matrix<double>.Build.Dense(a.RowCount, a.ColumnCount);
        for (int i = 0; i < a.RowCount; i++)
        {
            for (int j = 0; j < a.ColumnCount; j++)
            {
                double baseValue = a[i, j];
                double exponent = exponentAt(i, j);
                double value = Math.Pow(baseValue, exponent);
                // Only NaN is rejected, for instance Math.Pow(-8, 0.5). Infinite results, such as
                // 0 raised to -1, are stored as they are. A NaN base also fails unless its
                // exponent is zero, since Math.Pow then returns 1.
                if (double.IsNaN(value))
                {
                    return EngineResult<Value>.Fail(MatrixErrors.Domain(
                        "ELEM_POW",
                        $"undefined power at [{i + 1},{j + 1}]"));
                }

                result[i, j] = value;
            }
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(result));
    }

    /// <summary>TRANSPOSE.</summary>
    public static EngineResult<Value> Transpose(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("transpose", "argument must be a matrix"));
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(args[0].AsMatrix.Transpose()));
    }

    /// <summary>DET — determinant via the LU port. The sign accumulates the permutation sign,
    /// then the product of U's diagonal.</summary>
    public static EngineResult<Value> Det(IReadOnlyList<Value> args)
    {
        if (!TrySquare(args, "det", out Matrix<double> a, out EngineError? err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        // There is no zero-pivot check here, so a singular matrix yields a zero or tiny product
        // rather than an error.
        LuResult lu = LuPort.Decompose(a, CancellationToken.None);
        // Starting from the permutation sign folds the row swaps into the result. With one swap
        // and a U diagonal of 2 and 3, the determinant is -1 * 2 * 3 = -6.
        double det = lu.PermutationSign;
        for (int i = 0; i < a.RowCount; i++)
        {
            det *= lu.U[i, i];
        }

        return MatrixValues.Scalar(det, "det");
    }

    /// <summary>INVERSE — solves against the identity with the LU port. The unique inverse is
    /// well-defined, so a pivot-scale singularity is a real error rather than a fallback.</summary>
    public static EngineResult<Value> Inverse(IReadOnlyList<Value> args)
    {
        if (!TrySquare(args, "inverse", out Matrix<double> a, out EngineError? err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        int n = a.RowCount;
        LuResult lu = LuPort.Decompose(a, CancellationToken.None);
        // Singularity is judged against the largest pivot before solving, so SolveWithLu is never
        // reached with a pivot at or below that tolerance.
        if (HasZeroPivot(lu.U, n))
        {
            return EngineResult<Value>.Fail(MatrixErrors.Singular("inverse"));
        }

        Matrix<double> solution = SolveWithLu(lu, Matrix<double>.Build.DenseIdentity(n));
        return EngineResult<Value>.Ok(MatrixValues.Matrix(solution));
    }

    /// <summary>SOLVE — the solution X of A·X = B for a square coefficient matrix, by LU
    /// back-substitution. A pivot-scale singularity is a real error.</summary>
    public static EngineResult<Value> Solve(IReadOnlyList<Value> args)
    {
        if (!TryTwoMatrices(args, "solvematrix", out Matrix<double> a, out Matrix<double> b, out EngineError? err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        if (a.RowCount != a.ColumnCount)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("solvematrix", "coefficient matrix must be square"));
        }

        if (a.RowCount != b.RowCount)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Dimension(
                $"solvematrix: right-hand side has {b.RowCount} rows, expected {a.RowCount}"));
        }

        // One factorisation is reused for every right-hand-side column, so B may be n×k for any k,
        // and X comes back n×k.
        LuResult lu = LuPort.Decompose(a, CancellationToken.None);
        if (HasZeroPivot(lu.U, a.RowCount))
        {
            return EngineResult<Value>.Fail(MatrixErrors.Singular("solvematrix"));
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(SolveWithLu(lu, b)));
    }

    /// <summary>RANK — numerical rank via SVD: count of singular values above the explicit
    /// absolute tolerance {@code max(m,n)·ε·σ_max} (the sklearn/lapack gelsd rank criterion).</summary>
    public static EngineResult<Value> Rank(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("rank", "argument must be a matrix"));
        }

        // The SVD that NumericalRank also returns is not needed for the count and is discarded.
        int rank = NumericalRank(args[0].AsMatrix, out _);
        return EngineResult<Value>.Ok(Value.BigInteger(rank));
    }

    /// <summary>NULLITY — n − rank(A), the dimension of the null space.</summary>
    public static EngineResult<Value> Nullity(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("nullity", "argument must be a matrix"));
        }

        Matrix<double> a = args[0].AsMatrix;
        int rank = NumericalRank(a, out _);
        // Nullity counts against the column count because the null space lives in the domain; a
        // 2x3 matrix of rank 2 has nullity 1.
        return EngineResult<Value>.Ok(Value.BigInteger(a.ColumnCount - rank));
    }

    /// <summary>KERNEL — a basis of the null space {x : A·x = 0} as a bag of column BAGs,
    /// read from the right singular vectors beyond the numerical rank.</summary>
    public static EngineResult<Value> Kernel(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("kernel", "argument must be a matrix"));
        }

        Matrix<double> a = args[0].AsMatrix;
        // The SVD used for the rank is kept, so the basis vectors come from the same decomposition
        // that decided how many there are.
        int rank = NumericalRank(a, out SvdResult svd);
        int n = a.ColumnCount;
        var basis = new List<Value>(n - rank);
        // Columns of V at index rank and above span the null space. When rank equals n the loop
        // does not run and an empty bag is returned.
        for (int v = rank; v < n; v++)
        {
            var column = new List<Value>(n);
            for (int i = 0; i < n; i++)
            {
                // Each entry is converted from double to decimal, so the returned vectors hold
                // decimal values rather than the doubles stored in V.
                column.Add(Value.Decimal((decimal)svd.V[i, v]));
            }

            basis.Add(Value.Bag(column));
        }

        return EngineResult<Value>.Ok(Value.Bag(basis));
    }

    /// <summary>REF — row echelon form by Gauss elimination with partial pivoting under an
    /// explicit magnitude-scaled tolerance.</summary>
    public static EngineResult<Value> Ref(IReadOnlyList<Value> args) => RowEchelon(args, "ref", reduced: false);

    /// <summary>RREF — reduced row echelon form (the tier-2 full reduce; see RowEchelon).</summary>
    public static EngineResult<Value> Rref(IReadOnlyList<Value> args) => RowEchelon(args, "rref", reduced: true);

    /// <summary>
    /// Works on a copied double array, so the input matrix is never modified. Columns are scanned
    /// left to right. A column with an entry above tolerance at or below pivotRow becomes a pivot
    /// column: its best row is swapped up and scaled so the pivot is 1, and the column is cleared
    /// in the other rows. pivotRow advances only when a pivot is found, so it ends as the number of
    /// pivots.
    /// </summary>
    private static EngineResult<Value> RowEchelon(IReadOnlyList<Value> args, string name, bool reduced)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain(name, "argument must be a matrix"));
        }

        Matrix<double> m = args[0].AsMatrix;
        int rows = m.RowCount;
        int cols = m.ColumnCount;
        double[,] work = m.ToArray();
        // The tolerance is ε·max(rows, cols)·σ_max of the original matrix. It is computed once
        // from an SVD and does not change as elimination proceeds.
        double tolerance = SingularityTolerance(m);
        int pivotRow = 0;
        // The loop stops when either the columns or the rows run out, so in a wide matrix the
        // trailing columns are not visited once every row has a pivot.
        for (int col = 0; col < cols && pivotRow < rows; col++)
        {
            // Partial pivoting: pick the largest magnitude entry at or below the pivot row.
            int best = pivotRow;
            double bestMagnitude = Math.Abs(work[pivotRow, col]);
            for (int r = pivotRow + 1; r < rows; r++)
            {
                double magnitude = Math.Abs(work[r, col]);
                if (magnitude > bestMagnitude)
                {
                    bestMagnitude = magnitude;
                    best = r;
                }
            }

            // Entries at or below tolerance count as zero. For a 3x3 matrix whose largest singular
            // value is 10, anything at or below about 6.7e-15 in magnitude is skipped.
            if (bestMagnitude <= tolerance)
            {
                continue; // under-tolerance column contributes nothing
            }

            SwapRows(work, pivotRow, best, cols);
            double pivot = work[pivotRow, col];
            // The pivot row is divided by its pivot in both REF and RREF, so every pivot in the
            // output is 1 up to rounding.
            for (int c = 0; c < cols; c++)
            {
                work[pivotRow, c] /= pivot;
            }

            for (int r = 0; r < rows; r++)
            {
                // RREF eliminates above and below; REF only below.
                if (r == pivotRow || (!reduced && r < pivotRow))
                {
                    continue;
                }

                double factor = work[r, col];
                // Rows whose entry in this column is already exactly zero are skipped; this test
                // is exact, not tolerance-based.
                if (factor == 0.0)
                {
                    continue;
                }

                for (int c = 0; c < cols; c++)
                {
                    // The update uses the pivot row after it has been normalised, so factor is
                    // exactly the entry being cancelled.
                    work[r, c] -= factor * work[pivotRow, c];
                }
            }

            pivotRow++;
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(Matrix<double>.Build.DenseOfArray(work)));
    }

    /// <summary>MATPOW — integer power: binary exponentiation for non-negative exponents; zero
    /// yields identity; negative exponents route through one LU factorisation inverse.</summary>
    public static EngineResult<Value> MatPow(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("matpow", "first argument must be a matrix"));
        }

        Matrix<double> a = args[0].AsMatrix;
        if (a.RowCount != a.ColumnCount)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("matpow", "matrix must be square"));
        }

        // Non-integer exponents fail. Zero returns the identity without inspecting A, so even a
        // singular A raised to 0 gives I.
        if (!NumericValues.TryToInteger(args[1], out BigInteger exponent))
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("matpow", "exponent must be an integer"));
        }

        int n = a.RowCount;
        if (exponent == 0)
        {
            return EngineResult<Value>.Ok(MatrixValues.Matrix(Matrix<double>.Build.DenseIdentity(n)));
        }

        Matrix<double> baseMatrix = a;
        // The absolute value of the exponent drives the squaring loop; the sign only decides
        // whether the base is A or its inverse.
        long negative = (long)BigInteger.Abs(exponent);
        if (exponent < 0)
        {
            // A negative power inverts A once and then raises that inverse to |exponent|, using
            // the same pivot-scale singularity check as Inverse.
            LuResult lu = LuPort.Decompose(a, CancellationToken.None);
            if (HasZeroPivot(lu.U, n))
            {
                return EngineResult<Value>.Fail(MatrixErrors.Singular("matpow"));
            }

            baseMatrix = SolveWithLu(lu, Matrix<double>.Build.DenseIdentity(n));
        }

        Matrix<double> result = Matrix<double>.Build.DenseIdentity(n);
        Matrix<double> square = baseMatrix;
        // This is binary exponentiation. For exponent 5 (binary 101), result becomes A while
        // square becomes A^2 and then A^4. The last set bit then multiplies in A^4, giving A^5.
        while (negative > 0)
        {
            if ((negative & 1L) == 1L)
            {
                result *= square;
            }

            negative >>= 1;
            // Squaring is skipped after the final bit, because its product would never be used.
            if (negative > 0)
            {
                square *= square;
            }
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(result));
    }

    /// <summary>MATEXP — matrix exponential via scaling and squaring with a fixed degree-18
    /// Taylor kernel: exp(A) = (exp(A/2^s))^(2^s).</summary>
    public static EngineResult<Value> MatExp(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("matexp", "argument must be a matrix"));
        }

        Matrix<double> a = args[0].AsMatrix;
        if (a.RowCount != a.ColumnCount)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("matexp", "matrix must be square"));
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(MatrixExponential(a)));
    }

    /// <summary>KRON — Kronecker product.</summary>
    public static EngineResult<Value> Kron(IReadOnlyList<Value> args)
    {
        if (!TryTwoMatrices(args, "kron", out Matrix<double> a, out Matrix<double> b, out EngineError? err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        // No shape check is needed, since any m×n and p×q matrices give an mp×nq result.
        return EngineResult<Value>.Ok(MatrixValues.Matrix(a.KroneckerProduct(b)));
    }

    /// <summary>VEC — column stacking into an (m·n)×1 matrix.</summary>
    public static EngineResult<Value> Vec(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("vec", "argument must be a matrix"));
        }

        Matrix<double> m = args[0].AsMatrix;
        int rows = m.RowCount;
        int cols = m.ColumnCount;
        // The output is a single column of rows·cols entries in column-major order, so
        // [[1,2],[3,4]] becomes 1,3,2,4.
        Matrix<double> result = Matrix<double>.Build.Dense(rows * cols, 1);
        int index = 0;
        for (int c = 0; c < cols; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                result[index++, 0] = m[r, c];
            }
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(result));
    }

    /// <summary>RESHAPE — column-major reinterpretation into the target dimensions; the element
    /// count must match exactly.</summary>
    public static EngineResult<Value> Reshape(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("reshape", "first argument must be a matrix"));
        }

        Matrix<double> m = args[0].AsMatrix;
        // As in Alloc, cols is parsed only after rows passes, and both must be at least 1.
        if (!NumericValues.TryToInteger(args[1], out BigInteger rowsNat) || rowsNat < 1
            || !NumericValues.TryToInteger(args[2], out BigInteger colsNat) || colsNat < 1)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("reshape", "dimensions must be integers >= 1"));
        }

        int count = m.RowCount * m.ColumnCount;
        // The comparison is done in BigInteger, so the requested product cannot overflow. A 2x3
        // source accepts only 1x6, 2x3, 3x2 or 6x1.
        if (rowsNat * colsNat != count)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Dimension(
                $"reshape: {rowsNat}x{colsNat} != {m.RowCount}x{m.ColumnCount} element count"));
        }

        int rows = (int)rowsNat;
        int cols = (int)colsNat;

        // DenseOfColumnMajor rejects rows*columns != Length, so gather column-major explicitly.
        double[] columnMajor = new double[count];
        int index = 0;
        for (int c = 0; c < m.ColumnCount; c++)
        {
            for (int r = 0; r < m.RowCount; r++)
            {
                columnMajor[index++] = m[r, c];
            }
        }

        // Refilling column by column keeps the column-major order. [[1,2,3],[4,5,6]] reads as
        // 1,4,2,5,3,6, and reshaped to 3x2 it gives columns (1,4,2) and (5,3,6).
        Matrix<double> result = Matrix<double>.Build.Dense(rows, cols);
        index = 0;
        for (int c = 0; c < cols; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                result[r, c] = columnMajor[index++];
            }
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(result));
    }

    /// <summary>LIST_TO_MAT — 1..n lists of equal length m become the m×n matrix whose columns
    /// are the input lists.</summary>
    public static EngineResult<Value> ListToMat(IReadOnlyList<Value> args)
    {
        // Each argument becomes one column, and the first list's length sets the row count.
        // ([1,2,3],[4,5,6]) becomes a 3x2 matrix whose columns are 1,2,3 and 4,5,6.
        if (args.Count == 0)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("list_to_mat", "at least one list required"));
        }

        if (args[0].Kind != ValueKind.Bag)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("list_to_mat", "arguments must be lists"));
        }

        int rows = args[0].AsBag.Count;
        if (rows == 0)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("list_to_mat", "lists must be non-empty"));
        }

        Matrix<double> result = Matrix<double>.Build.Dense(rows, args.Count);
        for (int c = 0; c < args.Count; c++)
        {
            // Later arguments are validated only when the loop reaches them, so the error reported
            // is always for the first bad list in argument order.
            if (args[c].Kind != ValueKind.Bag)
            {
                return EngineResult<Value>.Fail(MatrixErrors.Domain("list_to_mat", "arguments must be lists"));
            }

            IReadOnlyList<Value> list = args[c].AsBag;
            if (list.Count != rows)
            {
                return EngineResult<Value>.Fail(MatrixErrors.Dimension(
                    $"list_to_mat: list {c + 1} has {list.Count} elements, expected {rows}"));
            }

            for (int r = 0; r < rows; r++)
            {
                if (!MatrixValues.TryToDouble(list[r], out double value))
                {
                    return EngineResult<Value>.Fail(MatrixErrors.Domain(
                        "list_to_mat",
                        $"non-numeric element in list {c + 1}"));
                }

                result[r, c] = value;
            }
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(result));
    }

    /// <summary>MAT_TO_LIST — a 1-based column of a matrix to a numeric list.</summary>
    public static EngineResult<Value> MatToList(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("mat_to_list", "first argument must be a matrix"));
        }

        Matrix<double> m = args[0].AsMatrix;
        if (!NumericValues.TryToInteger(args[1], out BigInteger colNat))
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("mat_to_list", "column index must be an integer"));
        }

        // The column index is 1-based, so for a 3-column matrix only 1 through 3 are valid.
        if (colNat < 1 || colNat > m.ColumnCount)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain(
                "mat_to_list",
                $"column {colNat} out of bounds for {m.ColumnCount} columns"));
        }

        int c = (int)colNat - 1;

        var elements = new List<Value>(m.RowCount);
        for (int r = 0; r < m.RowCount; r++)
        {
            // Each element is converted separately, and the first conversion failure is returned
            // unchanged, discarding the elements gathered so far.
            var element = MatrixValues.Scalar(m[r, c], "mat_to_list");
            if (!element.IsSuccess)
            {
                return element;
            }

            elements.Add(element.Value);
        }

        return EngineResult<Value>.Ok(Value.Bag(elements));
    }

    /// <summary>NORM — Frobenius (default), 2 (spectral: largest singular value), 1
    /// (maximum column abs sum), Inf, nuclear (sum of singular values). Every requested kind is
    /// computed: an unrecognised kind {@code Text} is a diagnostic, never a silent Frobenius.</summary>
    public static EngineResult<Value> Norm(IReadOnlyList<Value> args)
    {
        if (args[0].Kind != ValueKind.Matrix)
        {
            return EngineResult<Value>.Fail(MatrixErrors.Domain("norm", "first argument must be a matrix"));
        }

        Matrix<double> m = args[0].AsMatrix;
        // Frobenius applies only when no second argument is given; if a second argument is
        // present, it must be text.
        string kind = "frobenius";
        if (args.Count is 2)
        {
            if (args[1].Kind is not ValueKind.Text)
            {
                return EngineResult<Value>.Fail(MatrixErrors.Domain("norm", "kind must be Text"));
            }

            // The kind is trimmed and lowercased, so " Inf " and "INF" both select the infinity
            // norm.
            kind = args[1].AsText.Trim().ToLowerInvariant();
        }

        double value;
        switch (kind)
        {
            case "frobenius":
                value = m.FrobeniusNorm();
                break;
            case "1":
                value = m.L1Norm();
                break;
            case "inf":
                value = m.InfinityNorm();
                break;
            case "2":
                // The first singular value is taken as the spectral norm, and an empty spectrum
                // yields 0.
                double[] single = SvdPort.Decompose(m, CancellationToken.None).SingularValues;
                value = single.Length == 0 ? 0.0 : single[0];
                break;
            case "nuclear":
                // The nuclear norm adds up every singular value the decomposition returns.
                value = SvdPort.Decompose(m, CancellationToken.None).SingularValues.Sum();
                break;
            // Any other text fails with the normalised kind quoted in the message, rather than
            // falling back to another norm.
            default:
                return EngineResult<Value>.Fail(MatrixErrors.Domain(
                    "norm",
                    $"unrecognised kind '{kind}'"));
        }

        return MatrixValues.Scalar(value, "norm");
    }

    /// <summary>TRACE — the sum of the diagonal.</summary>
    public static EngineResult<Value> Trace(IReadOnlyList<Value> args)
    {
        if (!TrySquare(args, "trace", out Matrix<double> a, out EngineError? err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        double trace = 0.0;
        for (int i = 0; i < a.RowCount; i++)
        {
            trace += a[i, i];
        }

        // The trace goes through MatrixValues.Scalar like the determinant, so the same scalar
        // conversion applies to it.
        return MatrixValues.Scalar(trace, "trace");
    }

    /// <summary>CHARPOLY — coefficients of det(x·I − A), highest degree first, by the
    /// Faddeev–LeVerrier recurrence: M_0 = 0, c_0 = 1,
    /// M_k = A·M_{k−1} + c_{k−1}·I, c_k = −trace(A·M_k)/k.</summary>
    public static EngineResult<Value> CharPoly(IReadOnlyList<Value> args)
    {
        if (!TrySquare(args, "charpoly", out Matrix<double> a, out EngineError? err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        int n = a.RowCount;
        var coefficients = new double[n + 1];
        coefficients[0] = 1.0; // the max-degree coefficient of det(x·I − A)

        Matrix<double> step = Matrix<double>.Build.Dense(n, n);
        Matrix<double> identity = Matrix<double>.Build.DenseIdentity(n);
        for (int k = 1; k <= n; k++)
        {
            step = a * step + identity.Multiply(coefficients[k - 1]);
            Matrix<double> product = a * step;
            double trace = 0.0;
            for (int i = 0; i < n; i++)
            {
                trace += product[i, i];
            }

            // The coefficient uses the trace of A·M_k, not of M_k, and divides by the current k.
            coefficients[k] = -trace / k;
        }

        return EngineResult<Value>.Ok(MatrixValues.RealBag(coefficients));
    }

    // ---- shared helpers -------------------------------------------------

    private static EngineResult<Value> ElementwiseBinary(
        IReadOnlyList<Value> args,
        string name,
        Func<double, double, double> op,
        bool requireSameShape)
    {
        // The result takes A's shape. Every caller in this class passes requireSameShape as true,
        // so b always has A's shape when it is read.
        if (!TryTwoMatrices(args, name, out Matrix<double> a, out Matrix<double> b, out EngineError? err))
        {
            return EngineResult<Value>.Fail(err!);
        }

        if (requireSameShape && (a.RowCount != b.RowCount || a.ColumnCount != b.ColumnCount))
        {
            return EngineResult<Value>.Fail(ShapeMismatch(name, a, b));
        }

        Matrix<double> result = Matrix<double>.Build.Dense(a.RowCount, a.ColumnCount);
        for (int i = 0; i < a.RowCount; i++)
        {
            for (int j = 0; j < a.ColumnCount; j++)
            {
                result[i, j] = op(a[i, j], b[i, j]);
            }
        }

        return EngineResult<Value>.Ok(MatrixValues.Matrix(result));
    }

    /// <summary>
    /// All out parameters are assigned up front so both return paths are valid. Callers read a and
    /// b only on true and err only on false.
    /// </summary>
    private static bool TryTwoMatrices(
        IReadOnlyList<Value> args,
        string name,
        out Matrix<double> a,
        out Matrix<double> b,
        out EngineError? err)
    {
        a = null!;
        b = null!;
        err = null;
        if (args[0].Kind != ValueKind.Matrix || args[1].Kind != ValueKind.Matrix)
        {
            err = MatrixErrors.Domain(name, "both arguments must be matrices");
            return false;
        }

        a = args[0].AsMatrix;
        b = args[1].AsMatrix;
        return true;
    }

    /// <summary>
    /// The matrix-first order is tried before scalar-first. If neither order fits, one combined
    /// error is returned.
    /// </summary>
    private static bool TryScalarAndMatrix(
        IReadOnlyList<Value> args,
        string name,
        out double scalar,
        out Matrix<double> a,
        out EngineError? err)
    {
        scalar = 0.0;
        a = null!;
        err = null;
        if (args[0].Kind == ValueKind.Matrix && MatrixValues.TryToDouble(args[1], out scalar))
        {
            a = args[0].AsMatrix;
            return true;
        }

        if (args[1].Kind == ValueKind.Matrix && MatrixValues.TryToDouble(args[0], out scalar))
        {
            a = args[1].AsMatrix;
            return true;
        }

        err = MatrixErrors.Domain(name, "expected a scalar and a matrix");
        return false;
    }

    /// <summary>
    /// Shared by DET, INVERSE, TRACE and CHARPOLY. It rejects a non-matrix first, and the square
    /// check reports the actual shape in the message.
    /// </summary>
    private static bool TrySquare(
        IReadOnlyList<Value> args,
        string name,
        out Matrix<double> a,
        out EngineError? err)
    {
        a = null!;
        err = null;
        if (args[0].Kind != ValueKind.Matrix)
        {
            err = MatrixErrors.Domain(name, "argument must be a matrix");
            return false;
        }

        a = args[0].AsMatrix;
        if (a.RowCount != a.ColumnCount)
        {
            err = MatrixErrors.Domain(name, $"matrix must be square, got {a.RowCount}x{a.ColumnCount}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a dimension error naming both shapes, used by the elementwise operations and
    /// ELEM_POW.
    /// </summary>
    private static EngineError ShapeMismatch(string name, Matrix<double> a, Matrix<double> b) =>
        MatrixErrors.Dimension(
            $"{name}: shapes differ ({a.RowCount}x{a.ColumnCount} vs {b.RowCount}x{b.ColumnCount})");

    /// <summary>Rank tolerance factor: absolute σ values at or below
    /// {@code max(rows, cols)·ε·σ_max} are numerically zero (the lapack gelsd criterion).</summary>
    private static double SingularityTolerance(Matrix<double> a)
    {
        // This costs a full SVD, and only RowEchelon uses it. It applies the same threshold
        // formula as NumericalRank.
        SvdResult svd = SvdPort.Decompose(a, CancellationToken.None);
        // An empty spectrum gives σ_max = 0 and so a zero tolerance, leaving only exact zeros
        // treated as zero.
        double sigmaMax = svd.SingularValues.Length == 0 ? 0.0 : svd.SingularValues[0];
        return MachineEpsilon * Math.Max(a.RowCount, a.ColumnCount) * sigmaMax;
    }

    /// <summary>Numerical rank over the thin-SVD spectrum: singular values above the explicit
    /// absolute tolerance {@code max(rows,cols)·ε·σ_max}. Returns the SVD itself for the kernel
    /// basis read (right singular vectors beyond the rank).</summary>
    private static int NumericalRank(Matrix<double> a, out SvdResult svd)
    {
        svd = SvdPort.Decompose(a, CancellationToken.None);
        double sigmaMax = svd.SingularValues.Length == 0 ? 0.0 : svd.SingularValues[0];
        // For a 2x2 matrix with singular values 5 and 1e-17, the tolerance is 2·ε·5 ≈ 2.2e-15, so
        // only the first counts and the rank is 1.
        double tolerance = MachineEpsilon * Math.Max(a.RowCount, a.ColumnCount) * sigmaMax;
        int rank = 0;
        foreach (double sigma in svd.SingularValues)
        {
            // The comparison is strict, so an all-zero matrix, whose tolerance is 0, has rank 0.
            if (sigma > tolerance)
            {
                rank++;
            }
        }

        return rank;
    }

    /// <summary>
    /// The tolerance scales with the largest absolute diagonal entry of U. With n = 3 and a
    /// diagonal of 4, 1e-20, 2 it is about 2.7e-15, so the middle pivot marks the matrix singular.
    /// An all-zero diagonal gives tolerance 0 and also returns true, because the test is &lt;=.
    /// </summary>
    private static bool HasZeroPivot(Matrix<double> u, int n)
    {
        double scale = 0.0;
        for (int i = 0; i < n; i++)
        {
            scale = Math.Max(scale, Math.Abs(u[i, i]));
        }

        double tolerance = MachineEpsilon * n * scale;
        for (int i = 0; i < n; i++)
        {
            if (Math.Abs(u[i, i]) <= tolerance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Solves P·L·U·X = I (or any B) by triangular substitution against an LU port
    /// result.</summary>
    private static Matrix<double> SolveWithLu(LuResult lu, Matrix<double> b)
    {
        // Callers run HasZeroPivot first, because back substitution divides by each U[i,i].
        int n = lu.L.RowCount;
        int k = b.ColumnCount;
        // The permutation is applied to b once up front, so each column's substitutions read from
        // the permuted right-hand side.
        Matrix<double> pb = lu.P * b;
        Matrix<double> result = Matrix<double>.Build.Dense(n, k);
        for (int col = 0; col < k; col++)
        {
            // Forward substitution: L·y = P·b (real unit diagonal).
            var y = new double[n];
            for (int i = 0; i < n; i++)
            {
                double sum = pb[i, col];
                for (int j = 0; j < i; j++)
                {
                    sum -= lu.L[i, j] * y[j];
                }

                y[i] = sum;
            }

            // Back substitution: U·x = y.
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = y[i];
                for (int j = i + 1; j < n; j++)
                {
                    sum -= lu.U[i, j] * result[j, col];
                }

                // Rows are solved bottom-up, so every result[j, col] with j > i is already known
                // when row i is reached.
                result[i, col] = sum / lu.U[i, i];
            }
        }

        return result;
    }

    /// <summary>Scaling-and-squaring matrix exponential: exp(A) = (exp(A/2^s))^(2^s), the inner
    /// exponential a fixed degree-18 Taylor kernel with no convergence loop.</summary>
    private static Matrix<double> MatrixExponential(Matrix<double> a)
    {
        int n = a.RowCount;
        double norm = a.InfinityNorm();
        int squarings = 0;
        // The infinity norm is halved until it is at most 0.5. A norm of 3 needs s = 3 (3, 1.5,
        // 0.75, 0.375), while a zero matrix needs none and returns I.
        while (norm / Math.Pow(2.0, squarings) > 0.5)
        {
            squarings++;
        }

        Matrix<double> scaled = a.Divide(Math.Pow(2.0, squarings));
        Matrix<double> result = Matrix<double>.Build.DenseIdentity(n);
        Matrix<double> term = Matrix<double>.Build.DenseIdentity(n);
        const int degree = 18;
        for (int k = 1; k <= degree; k++)
        {
            // Each term is the previous one times the scaled matrix divided by k, so term k equals
            // (A/2^s)^k / k! without computing factorials separately.
            term = (term * scaled).Divide(k);
            result += term;
        }

        for (int s = 0; s < squarings; s++)
        {
            // Squaring s times raises the kernel result to the power 2^s, which undoes the earlier
            // division by 2^s.
            result *= result;
        }

        return result;
    }

    /// <summary>
    /// Swaps two rows of the work array in place. The early return skips the loop when the best
    /// pivot row is already the current one.
    /// </summary>
    private static void SwapRows(double[,] m, int r1, int r2, int cols)
    {
        if (r1 == r2)
        {
            return;
        }

        for (int c = 0; c < cols; c++)
        {
            (m[r1, c], m[r2, c]) = (m[r2, c], m[r1, c]);
        }
    }
}
