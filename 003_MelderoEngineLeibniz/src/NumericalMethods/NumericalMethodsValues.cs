namespace Meldero.Engine.Leibniz.NumericalMethods;

using System;
using System.Collections.Generic;
using System.Numerics;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Numeric;

/// <summary>
/// Helpers shared by the numerical-methods library: converting between the engine's
/// bag-of-value operands and the concrete <see cref="double"/> / <see cref="Complex"/>
/// arrays the numeric routines accept, and building Leibniz result bags.
/// </summary>
/// <remarks>
/// A <em>real</em> bag (a sample, a coefficient set, flat matrix data) is a flat Leibniz
/// bag whose every element is a real scalar. A real matrix is a bag of equal-length real
/// bags; ragged or otherwise malformed matrices are rejected.
/// </remarks>
internal static class NumericalMethodsValues
{
    /// <summary>
    /// Attempts to read a real bag; on failure reports which element (if any)
    /// broke the contract.
    /// </summary>
    /// <returns>
    /// <c>true</c> when <paramref name="v"/> is a flat bag of real scalars; otherwise
    /// <c>false</c> with <paramref name="badIndex"/> being the offending index, or
    /// <c>-1</c> when <paramref name="v"/> is not a bag at all.
    /// </returns>
    public static bool TryReadRealBag(Value v, out double[] result, out int badIndex)
    {
        // The out values are set to an empty array and -1 first, so every false return leaves them
        // in a defined state.
        result = [];
        badIndex = -1;
        if (v.Kind != ValueKind.Bag)
        {
            return false;
        }

        var items = v.AsBag;
        // An empty bag succeeds and yields an empty array; callers must reject empty input
        // themselves where it matters.
        var buffer = new double[items.Count];
        for (var i = 0; i < items.Count; i++)
        {
            if (!NumericValues.IsRealScalar(items[i]))
            {
                badIndex = i;
                return false;
            }

            buffer[i] = NumericValues.ToDouble(items[i]);
        }

        result = buffer;
        return true;
    }

    /// <summary>
    /// Attempts to read a real matrix (a bag of equal-length real bags).
    /// </summary>
    /// <returns>
    /// <c>true</c> when <paramref name="v"/> is a rectangular bag of real bags; otherwise
    /// <c>false</c>, with <paramref name="ragged"/> set <c>true</c> when the outer bag
    /// holds bags of differing lengths.
    /// </returns>
    public static bool TryReadRealMatrix(Value v, out double[][] result, out bool ragged)
    {
        result = [];
        ragged = false;
        if (v.Kind != ValueKind.Bag)
        {
            return false;
        }

        var rows = v.AsBag;
        var matrix = new double[rows.Count][];
        // The first row sets the width that all other rows must match, so an empty outer bag gives
        // an empty matrix and returns true.
        var width = -1;
        for (var r = 0; r < rows.Count; r++)
        {
            if (rows[r].Kind != ValueKind.Bag)
            {
                return false;
            }

            var row = rows[r].AsBag;
            if (width < 0)
            {
                width = row.Count;
            }
            else if (row.Count != width)
            {
                // The ragged flag is set only for a length mismatch. A non-bag row or a non-real
                // element returns false with ragged still false.
                ragged = true;
                return false;
            }

            var buffer = new double[row.Count];
            for (var c = 0; c < row.Count; c++)
            {
                if (!NumericValues.IsRealScalar(row[c]))
                {
                    return false;
                }

                buffer[c] = NumericValues.ToDouble(row[c]);
            }

            matrix[r] = buffer;
        }

        result = matrix;
        return true;
    }

    /// <summary>
    /// Builds a real scalar result through <see cref="NumericValues.FromDouble"/>.
    /// </summary>
    /// <param name="value">The native floating-point result to convert.</param>
    /// <param name="expression">The expression text embedded in conversion diagnostics.</param>
    /// <returns>The conversion result.</returns>
    public static EngineResult<Value> Scalar(double value, string expression) =>
        NumericValues.FromDouble(value, expression);

    /// <summary>Builds a flat real bag result from native floating-point values.</summary>
    /// <param name="values">Floating-point values to encode as Leibniz decimal elements.</param>
    /// <returns>A bag whose elements are decimal real scalars.</returns>
    public static Value RealBag(IReadOnlyList<double> values)
    {
        var elements = new List<Value>(values.Count);
        foreach (var value in values)
        {
            // Casting to decimal throws OverflowException for NaN, infinities, and magnitudes
            // beyond the decimal range, so callers must screen values first. Precision also drops
            // to decimal's roughly 28 to 29 significant digits.
            elements.Add(Value.Decimal((decimal)value));
        }

        return Value.Bag(elements);
    }

    /// <summary>Builds a flat Complex bag.</summary>
    public static Value ComplexBag(IReadOnlyList<Complex> values)
    {
        var elements = new List<Value>(values.Count);
        foreach (var value in values)
        {
            elements.Add(Value.Complex(value));
        }

        return Value.Bag(elements);
    }

    /// <summary>Builds a bag-of-values result (a root list, an LP solution, a fitted-coefficient set).</summary>
    public static Value ResultBag(params Value[] fields) => Value.Bag(fields);
}
