using System.Numerics;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Spreadsheet.Functions;

/// <summary>
/// Value plumbing shared by the spreadsheet numeric and cell function sources: a
/// <see cref="Value"/> to exact-decimal coercion, the numeric-collection walk
/// (text/logical/blank skipped, an operand outside the exact-decimal range
/// failing), scalar extraction, and small result constructors.
/// </summary>
internal static class SpreadsheetValues
{
    /// <summary>
    /// Flattens a value into its "cells": a bag is recursively expanded so a range
    /// argument is identical to the bag. An empty bag yields nothing.
    /// </summary>
    public static IEnumerable<Value> Flatten(Value arg)
    {
        // A value that is not a bag, including a blank, comes back as exactly one cell, so
        // flattening a scalar never yields nothing.
        if (arg.Kind == ValueKind.Bag)
        {
            foreach (var element in arg.AsBag)
            {
                // Recursion makes the nesting depth irrelevant: {1,{2,{3}}} flattens to 1, 2, 3,
                // and an empty nested bag adds nothing.
                if (element.Kind == ValueKind.Bag)
                {
                    foreach (var nested in Flatten(element))
                    {
                        yield return nested;
                    }
                }
                else
                {
                    yield return element;
                }
            }
        }
        else
        {
            yield return arg;
        }
    }

    /// <summary>Flattens every argument, preserving row-major order and duplicates.</summary>
    public static IEnumerable<Value> FlattenAll(IReadOnlyList<Value> args)
    {
        // Output order is argument order first, then bag order within each argument, so positional
        // functions see cells in that sequence.
        foreach (var arg in args)
        {
            foreach (var cell in Flatten(arg))
            {
                yield return cell;
            }
        }
    }

    /// <summary>True for the numeric-domain kinds (decimal, big integer, rational).</summary>
    public static bool IsNumeric(Value v) => v.Kind is ValueKind.Decimal
        or ValueKind.BigInteger or ValueKind.Rational;

    /// <summary>True for an empty cell.</summary>
    public static bool IsBlank(Value v) => v.Kind == ValueKind.Missing;

    /// <summary>
    /// The exact-decimal rendering of a numeric value, or false when the magnitude is
    /// out of range or the value is not numeric.
    /// </summary>
    public static bool TryDecimal(Value v, out decimal result)
    {
        switch (v.Kind)
        {
            case ValueKind.Decimal:
                result = v.AsDecimal;
                return true;
            case ValueKind.BigInteger:
            {
                var bi = v.AsBigInteger;
                // Range check before the cast, because casting a BigInteger outside decimal's
                // range throws OverflowException. This reports false instead.
                if (bi > (BigInteger)decimal.MaxValue || bi < (BigInteger)decimal.MinValue)
                {
                    result = 0m;
                    return false;
                }

                result = (decimal)bi;
                return true;
            }

            case ValueKind.Rational:
            {
                var r = v.AsRational;
                // Only the whole part is compared with the decimal bounds. Decimal holds 28 to 29
                // significant digits, so a fraction such as 1/3 cannot be held exactly by the cast
                // below.
                var whole = r.GetWholePart();
                if (whole > (BigInteger)decimal.MaxValue || whole < (BigInteger)decimal.MinValue)
                {
                    result = 0m;
                    return false;
                }

                result = (decimal)r;
                return true;
            }

            default:
                result = 0m;
                return false;
        }
    }

    /// <summary>
    /// Collects the numeric operands of an aggregate's arguments in row-major order,
    /// skipping text, logical, and blank operands; any other operand that has no
    /// exact-decimal rendering fails.
    /// </summary>
    public static bool TryCollectNumbers(
        IReadOnlyList<Value> args,
        string function,
        out List<decimal> numbers,
        out EngineError? error)
    {
        numbers = new List<decimal>();
        error = null;
        foreach (var operand in FlattenAll(args))
        {
            // Text, logicals and blanks are skipped rather than coerced: ("1", TRUE, 2) collects
            // only 2. Every other kind must pass TryDecimal or the whole collection fails.
            if (IsBlank(operand) || operand.Kind is ValueKind.Text or ValueKind.Bool)
            {
                continue;
            }

            if (!TryDecimal(operand, out var n))
            {
                // The first failing operand aborts the walk. The numbers already collected are
                // left in the list, and the error names the operand's kind.
                error = SpreadsheetFunctionErrors.Domain(
                    function,
                    $"a {operand.Kind} element is out of the exact-decimal range");
                return false;
            }

            numbers.Add(n);
        }

        return true;
    }

    /// <summary>
    /// A scalar argument as its exact decimal, or a domain error when it is not a
    /// single numeric cell.
    /// </summary>
    public static bool TryScalar(
        Value v,
        string function,
        string role,
        out decimal result,
        out EngineError? error)
    {
        var unwrapped = v;
        // A one-element bag, such as a single-cell range, stands for its cell. Larger bags stay
        // bags and fail the numeric check below.
        if (unwrapped.Kind == ValueKind.Bag && unwrapped.AsBag.Count == 1)
        {
            unwrapped = unwrapped.AsBag[0];
        }

        // The kind is checked before the range, so the message tells "not a number" apart from
        // "too large".
        if (!IsNumeric(unwrapped))
        {
            result = 0m;
            error = SpreadsheetFunctionErrors.Domain(function, $"{role} must be a number, got {unwrapped.Kind}");
            return false;
        }

        if (!TryDecimal(unwrapped, out result))
        {
            error = SpreadsheetFunctionErrors.Domain(function, $"{role} is out of the exact-decimal range");
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// A scalar argument as an exact non-negative-friendly integer (any integer; the
    /// caller checks sign), or a domain error.
    /// </summary>
    public static bool TryInt(Value v, string function, string role, out int result, out EngineError? error)
    {
        if (!TryScalar(v, function, role, out var d, out error))
        {
            result = 0;
            return false;
        }

        // This checks both integrality and int range: 3.0 passes as 3, 2.5 fails. Because the
        // range is checked first, the cast below cannot overflow. Sign is not checked here.
        if (d != decimal.Truncate(d) || d < int.MinValue || d > int.MaxValue)
        {
            result = 0;
            error = SpreadsheetFunctionErrors.Domain(function, $"{role} must be an integer");
            return false;
        }

        result = (int)d;
        error = null;
        return true;
    }

    /// <summary>
    /// The canonical text form of a scalar argument: text as is, a number in its
    /// invariant-culture form, logicals as <c>TRUE</c>/<c>FALSE</c>, an empty cell
    /// as the empty string.
    /// </summary>
    public static string AsText(Value v)
    {
        var unwrapped = v;
        // Same single-cell unwrap as TryScalar, so a one-cell range renders as its value, not as a
        // bag.
        if (unwrapped.Kind == ValueKind.Bag && unwrapped.AsBag.Count == 1)
        {
            unwrapped = unwrapped.AsBag[0];
        }

        // Invariant culture keeps the output independent of the host culture: 1.5 always renders
        // as "1.5", never "1,5".
        return unwrapped.Kind switch
        {
            ValueKind.Text => unwrapped.AsText,
            ValueKind.Decimal => unwrapped.AsDecimal.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ValueKind.BigInteger => unwrapped.AsBigInteger.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ValueKind.Rational => unwrapped.AsRational.ToString(),
            ValueKind.Bool => unwrapped.AsBool ? "TRUE" : "FALSE",
            ValueKind.Missing => string.Empty,
            // Dates/points are out of scope for the text concatenation.
            _ => unwrapped.ToString() ?? string.Empty,
        };
    }

    /// <summary>A decimal number result with no provenance.</summary>
    public static EngineResult<Value> Number(decimal v) => EngineResult<Value>.Ok(Value.Decimal(v));

    /// <summary>An exact count (decimal-valued) result.</summary>
    public static EngineResult<Value> Count(int n) => EngineResult<Value>.Ok(Value.Decimal(n));
}
