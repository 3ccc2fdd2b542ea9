/*
 * Unpacks Value arguments for the financial bodies and wraps their results. Each Try helper
 * returns a bool and gives back a Domain error that names the function and the argument's role. On
 * failure, the output is set to zero, an empty array, null or default, so nothing partial leaks
 * out. Bodies chain these reads with || and return Fail(error!) on the first failure. Scalar turns
 * a final double into a result, while Real throws when a computation yields a value that
 * FromDouble rejects.
 */
using System.Numerics;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Financial;

/// <summary>
/// Small shared helpers the financial function bodies use to unpack
/// <see cref="Value"/> arguments: scalar, date, text, integer and bag reads,
/// and result construction. Every numeric read requires a real scalar and
/// converts it to <see cref="double"/>.
/// </summary>
internal static class FinancialValues
{
    public static bool TryReadScalar(Value v, string function, string role, out double value, out EngineError? error)
    {
        if (!v.IsRealScalar())
        {
            value = 0.0;
            error = FinancialErrors.Domain(function, role + " must be a real number");
            return false;
        }

        value = v.ToDouble();
        error = null;
        return true;
    }

    public static bool TryReadDate(Value v, string function, string role, out DateOnly date, out EngineError? error)
    {
        if (v.Kind != ValueKind.Date)
        {
            date = default;
            error = FinancialErrors.Domain(function, role + " must be a Date");
            return false;
        }

        // Keeps only the calendar day as seen in the value's own offset and drops the time of day.
        date = DateOnly.FromDateTime(v.AsDate.Date);
        error = null;
        return true;
    }

    /// <summary>
    /// Reads an optional <see cref="ValueKind.Text"/> argument at <paramref name="index"/>.
    /// Returns <c>true</c> with <paramref name="text"/> <c>null</c> when the argument
    /// is absent; <c>false</c> (with a Domain error) when present but not <see cref="ValueKind.Text"/>.
    /// </summary>
    public static bool TryReadOptionalText(
        IReadOnlyList<Value> args, int index, string function, string role,
        out string? text, out EngineError? error)
    {
        // Both outs are assigned before any branch, so every return path leaves them defined.
        error = null;
        text = null;
        // A missing trailing argument counts as success with null text, which lets callers treat
        // the argument as optional.
        if (index >= args.Count)
        {
            return true;
        }

        if (args[index].Kind != ValueKind.Text)
        {
            error = FinancialErrors.Domain(function, role + " must be a Text value");
            return false;
        }

        text = args[index].AsText;
        return true;
    }

    public static bool TryReadInt(Value v, string function, string role, out int value, out EngineError? error)
    {
        // Integer reads need a real scalar that TryToInteger accepts; anything else gets the "must
        // be an integer" error.
        if (!v.IsRealScalar() || !v.TryToInteger(out var i))
        {
            value = 0;
            error = FinancialErrors.Domain(function, role + " must be an integer");
            return false;
        }

        // The integer is checked against the int bounds before the cast, so the cast cannot wrap.
        // For example, 3000000000 is refused as "out of range".
        if (i < int.MinValue || i > int.MaxValue)
        {
            value = 0;
            error = FinancialErrors.Domain(function, role + " is out of range");
            return false;
        }

        value = (int)i;
        error = null;
        return true;
    }

    public static bool TryReadBag(Value v, string function, out double[] values, out EngineError? error)
    {
        if (v.Kind != ValueKind.Bag)
        {
            values = Array.Empty<double>();
            error = FinancialErrors.Domain(function, "expected a Bag of numeric values");
            return false;
        }

        var items = v.AsBag;
        // Values are copied into a local buffer and published only after every element passes. A
        // bad element returns an empty array, not a partly filled one.
        var buffer = new double[items.Count];
        for (var i = 0; i < items.Count; i++)
        {
            if (!items[i].IsRealScalar())
            {
                values = Array.Empty<double>();
                // The element position is reported 1-based, so the third item shows as "element
                // 3".
                error = FinancialErrors.Domain(function, $"element {i + 1} is not a real number");
                return false;
            }

            buffer[i] = items[i].ToDouble();
        }

        values = buffer;
        error = null;
        return true;
    }

    /// <summary>
    /// Each group is a two-element Bag of amount and frequency. For example, {{-1000, 1}, {300, 3}}
    /// yields amounts [-1000, 300] and freqs [1, 3]. A zero or fractional frequency passes, and
    /// only a negative one is refused.
    /// </summary>
    public static bool TryReadCashFlowGroups(
        Value v, string function, out double[] amounts, out double[] freqs, out EngineError? error)
    {
        if (v.Kind != ValueKind.Bag)
        {
            amounts = freqs = Array.Empty<double>();
            error = FinancialErrors.Domain(function, "cash-flow list must be a Bag of {cf, f} pairs");
            return false;
        }

        var groups = v.AsBag;
        var cfs = new double[groups.Count];
        var fs = new double[groups.Count];
        for (var i = 0; i < groups.Count; i++)
        {
            var g = groups[i];
            // The kind and size are checked before indexing p[0] and p[1], so a short group cannot
            // cause an out-of-range access.
            if (g.Kind != ValueKind.Bag || g.AsBag.Count != 2)
            {
                amounts = freqs = Array.Empty<double>();
                error = FinancialErrors.Domain(function, $"cash-flow group {i + 1} must be a 2-element {{cf, f}} Bag");
                return false;
            }

            var p = g.AsBag;
            if (!p[0].IsRealScalar() || !p[1].IsRealScalar())
            {
                amounts = freqs = Array.Empty<double>();
                error = FinancialErrors.Domain(function, $"cash-flow group {i + 1} has a non-numeric component");
                return false;
            }

            cfs[i] = p[0].ToDouble();
            fs[i] = p[1].ToDouble();
            if (fs[i] < 0.0)
            {
                amounts = freqs = Array.Empty<double>();
                error = FinancialErrors.Domain(function, $"cash-flow group {i + 1} has a negative frequency");
                return false;
            }
        }

        amounts = cfs;
        freqs = fs;
        error = null;
        return true;
    }

    /// <summary>
    /// Returns whatever FromDouble produces, including a failed result, instead of throwing as Real
    /// does.
    /// </summary>
    public static EngineResult<Value> Scalar(double value, string expression) =>
        NumericValues.FromDouble(value, expression);

    public static Value ResultBag(IReadOnlyList<Value> fields) => Value.Bag(fields);

    // Builds an intermediate real value; a non-finite value is an internal error.
    public static Value Real(double value)
    {
        var r = NumericValues.FromDouble(value, "financial");
        // Uses a fixed "financial" label because the value is intermediate; a rejected value is
        // treated as a program error, not a user error.
        if (!r.IsSuccess)
        {
            throw new InvalidOperationException(
                $"Non-finite financial value ({value}) where a finite value was required.");
        }

        return r.Value;
    }
}
