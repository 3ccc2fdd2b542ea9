/*
 * Bridges engine Values and doubles for the statistics bodies. The readers validate a Bag, scalar
 * or integer argument and, instead of throwing, return a domain error naming the calling function.
 * The builders turn doubles back into Values and differ in how they treat a double that FromDouble
 * rejects: RealBag passes the failure on, Real throws, and RealOrMissing substitutes MISSING.
 */
using System.Numerics;
using NumericCore = Meldero.Engine.Leibniz.Numeric;
using NumericValues = Meldero.Engine.Leibniz.Numeric.NumericValues;

namespace Meldero.Engine.Leibniz.Statistics;

/// <summary>
/// Conversions and constructors shared by the statistics function groups: a <see cref="Value"/>
/// ↔ .NET double bridge, BAG encoding for result lists, and small guards.
/// </summary>
internal static class StatisticsValues
{
    /// <summary>
    /// Converts elements in order and stops at the first non-real one, reporting its 1-based
    /// position. For example, a Bag whose third element is text gives "element 3 is not a real
    /// number". An empty Bag succeeds with an empty array, and on failure values is an empty array,
    /// never null.
    /// </summary>
    public static bool TryReadBag(Value v, string function, out double[] values, out EngineError? error)
    {
        if (v.Kind != ValueKind.Bag)
        {
            values = Array.Empty<double>();
            error = StatisticsErrors.Domain(function, "expected a Bag of numeric values");
            return false;
        }
        IReadOnlyList<Value> b = v.AsBag;
        double[] arr = new double[b.Count];
        for (int i = 0; i < b.Count; i++)
        {
            if (!NumericValues.IsRealScalar(b[i]))
            {
                values = Array.Empty<double>();
                error = StatisticsErrors.Domain(function, $"element {i + 1} is not a real number");
                return false;
            }
            arr[i] = NumericValues.ToDouble(b[i]);
        }
        values = arr;
        error = null;
        return true;
    }

    public static bool TryReadScalar(Value v, string function, string role, out double value, out EngineError? error)
    {
        if (!NumericValues.IsRealScalar(v))
        {
            value = 0;
            error = StatisticsErrors.Domain(function, role + " must be a real number");
            return false;
        }
        value = NumericValues.ToDouble(v);
        error = null;
        return true;
    }

    /// <summary>
    /// Requires both a real scalar and an exact integer conversion. A whole number beyond the int
    /// bounds gets a separate "out of range" error instead of being truncated by the cast.
    /// </summary>
    public static bool TryReadInt(Value v, string function, string role, out int value, out EngineError? error)
    {
        if (!NumericValues.IsRealScalar(v) || !NumericValues.TryToInteger(v, out BigInteger i))
        {
            value = 0;
            error = StatisticsErrors.Domain(function, role + " must be an integer");
            return false;
        }
        if (i < int.MinValue || i > int.MaxValue)
        {
            value = 0;
            error = StatisticsErrors.Domain(function, role + " is out of range");
            return false;
        }
        value = (int)i;
        error = null;
        return true;
    }

    public static EngineResult<Value> Scalar(double value, string expression)
        => NumericValues.FromDouble(value, expression);

    /// <summary>
    /// Stops at the first double that FromDouble rejects and returns that failure, so any elements
    /// already converted are discarded.
    /// </summary>
    public static EngineResult<Value> RealBag(IReadOnlyList<double> values, string expression)
    {
        List<Value> vs = new List<Value>(values.Count);
        foreach (double d in values)
        {
            EngineResult<Value> r = NumericValues.FromDouble(d, expression);
            if (!r.IsSuccess)
            {
                return r;
            }
            vs.Add(r.Value!);
        }
        return EngineResult<Value>.Ok(Value.Bag(vs));
    }

    public static Value Bag(IReadOnlyList<Value> values)
        => Value.Bag(values);

    /// <summary>
    /// A finite statistic as a REAL scalar.
    /// Throws on a non-representable value.
    /// </summary>
    public static Value Real(double value)
    {
        EngineResult<Value> r = NumericValues.FromDouble(value, "statistic");
        if (!r.IsSuccess)
        {
            throw new InvalidOperationException($"Non-finite statistic ({value}) where a finite value was required.");
        }
        return r.Value!;
    }

    /// <summary>A statistic that cannot be represented becomes MISSING.</summary>
    public static Value RealOrMissing(double value)
    {
        // Failure here is swallowed, so callers cannot tell a rejected double from a genuinely
        // missing input.
        EngineResult<Value> r = NumericValues.FromDouble(value, "statistic");
        return r.IsSuccess ? r.Value! : Missing();
    }

    /// <summary>A BAG for a multi-result statistic.</summary>
    public static Value ResultBag(IReadOnlyList<Value> fields) => Value.Bag(fields);

    public static Value Missing() => Value.Missing();

    public static bool IsMissing(Value v) => v.Kind == ValueKind.Missing;
}
