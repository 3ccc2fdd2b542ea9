using Meldero.Engine.Leibniz.Numeric;
using MathNet.Numerics.LinearAlgebra;

namespace Meldero.Engine.Leibniz.Matrices;

/// <summary>
/// Shared helpers for converting between the <c>Bag-of-Bags</c> matrix surface and MathNet
/// <see cref="Matrix{T}"/> values.
/// </summary>
internal static class MatrixValues
{
    /// <summary>
    /// Builds a square or rectangular matrix from a <c>Bag</c> value whose outer bag
    /// contains equal-length numeric row bags.
    /// </summary>
    public static EngineResult<Value> Construct(Value rows)
    {
        if (rows.Kind != ValueKind.Bag)
            return EngineResult<Value>.Fail(MatrixErrors.Domain("construct", "expected a Bag of numeric rows"));

        // Row order is kept, so row i of the bag becomes matrix row i and error messages report it
        // 1-based.
        var outer = rows.AsBag;
        if (outer.Count == 0)
            return EngineResult<Value>.Fail(MatrixErrors.Domain("construct", "matrix must have at least one row"));

        // The first row is checked on its own because its length fixes the column count for every
        // later row.
        if (outer[0].Kind != ValueKind.Bag)
            return EngineResult<Value>.Fail(MatrixErrors.Domain("construct", "each row must be a Bag of numerics"));

        var firstRow = outer[0].AsBag;
        var colCount = firstRow.Count;
        if (colCount == 0)
            return EngineResult<Value>.Fail(MatrixErrors.Domain("construct", "matrix rows must be non-empty"));

        // The dense matrix starts zero-filled and is returned only once every element has been
        // written; any failure returns before it escapes.
        var rowCount = outer.Count;
        var m = Matrix<double>.Build.Dense(rowCount, colCount);

        for (var i = 0; i < rowCount; i++)
        {
            if (outer[i].Kind != ValueKind.Bag)
                return EngineResult<Value>.Fail(MatrixErrors.Domain("construct", "each row must be a Bag of numerics"));

            var row = outer[i].AsBag;
            // A ragged row is reported as a dimension error rather than a domain error, naming the
            // first offending row.
            if (row.Count != colCount)
                return EngineResult<Value>.Fail(MatrixErrors.Dimension($"construct: row {i + 1} has {row.Count} elements, expected {colCount}"));

            for (var j = 0; j < colCount; j++)
            {
                // Only real scalars are accepted; complex or non-numeric elements stop the whole
                // build at the first bad cell.
                if (!TryToDouble(row[j], out var d))
                    return EngineResult<Value>.Fail(MatrixErrors.Domain("construct", $"element [{i + 1},{j + 1}] is non-numeric"));
                m[i, j] = d;
            }
        }

        return EngineResult<Value>.Ok(Value.Matrix(m));
    }

    /// <summary>Extracts a <see cref="double"/> from a real-valued scalar.</summary>
    public static bool TryToDouble(Value v, out double result)
    {
        if (NumericValues.IsRealScalar(v))
        {
            result = NumericValues.ToDouble(v);
            return true;
        }
        // The out value is zero on failure so callers never read an unassigned result.
        result = 0d;
        return false;
    }

    /// <summary>Builds a real scalar from a computed <see cref="double"/>.</summary>
    public static EngineResult<Value> Scalar(double value, string expression) =>
        NumericValues.FromDouble(value, expression);

    /// <summary>Wraps a MathNet <see cref="Matrix{T}"/> as a matrix <see cref="Value"/>.</summary>
    public static Value Matrix(Matrix<double> m) => Value.Matrix(m);

    /// <summary>Builds a <c>Bag</c> of real-valued scalar elements.</summary>
    public static Value RealBag(IReadOnlyList<double> values)
    {
        var elements = new List<Value>(values.Count);
        foreach (var v in values)
            elements.Add(Value.Decimal((decimal)v));
        return Value.Bag(elements);
    }

    /// <summary>
    /// Builds a frequency-spectrum <c>Bag</c>: a fully-real spectrum (every imaginary part within tolerance relative to that element's magnitude)
    /// yields plain real <see cref="Value.Decimal"/> elements with the imaginary part dropped; a spectrum with any genuine imaginary content yields
    /// complex elements. The classification is made across the whole spectrum, not per element, so the output element type is uniform.
    /// </summary>
    public static Value SpectrumBag(IReadOnlyList<System.Numerics.Complex> values)
    {
        // One element with real imaginary content makes every element complex, so the bag never
        // mixes kinds. An empty list has no imaginary content and yields an empty bag.
        var anyImaginary = values.Any(z => Math.Abs(z.Imaginary) > ComplexZeroTolerance(z));
        var elements = new List<Value>(values.Count);
        if (anyImaginary)
        {
            foreach (var v in values)
                elements.Add(Value.Complex(v));
        }
        else
        {
            foreach (var v in values)
                elements.Add(Value.Decimal((decimal)v.Real));
        }
        return Value.Bag(elements);
    }

    /// <summary>
    /// The per-element threshold for <see cref="SpectrumBag"/>: an element's imaginary part is treated as zero when its absolute value is at or below this
    /// bound. Relative to the element's own magnitude with a floor of <c>1</c>; threshold <c>1e-12</c>.
    /// </summary>
    private static double ComplexZeroTolerance(System.Numerics.Complex z) => 1e-12 * Math.Max(1.0, z.Magnitude);

    /// <summary>Builds a <c>Bag</c> of matrix elements.</summary>
    public static Value MatrixBag(params Matrix<double>[] matrices)
    {
        var elements = new List<Value>(matrices.Length);
        foreach (var m in matrices)
            elements.Add(Value.Matrix(m));
        return Value.Bag(elements);
    }
}
