/*
 * Evaluates unary and binary operators on engine Values, returning either a result Value or a
 * typed runner error. Apply dispatches in a fixed order: concat, then equality, then Bag lifting,
 * then numeric arithmetic, and any remaining pairing is a cross-domain error. Bag lifting
 * re-enters Apply for each item, so nested Bags lift recursively. Numeric work tries exact
 * BigInteger arithmetic, then decimal, then double, and the double path reports its result through
 * NumericValues.FromDouble.
 */
using System.Globalization;
using System.Text;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz;

/// <summary>
/// Operator semantics for the execution engine — the single place the runtime turns an AST operator
/// plus operand Values into a Value, or reports why it cannot (a typed error, never a silent guess).
///
/// <para>Binary operators other than equality and <c>concat</c> are lifted element-wise over Bags:
/// two Bags of equal length combine item by item, and a Bag paired with a scalar applies the
/// operator to every item. Negation is lifted over Bags the same way. Equality rejects Bag
/// operands.</para>
/// </summary>
internal static class Arithmetic {

    /// <returns>The canonical spelling of an operator, mapping the alternative symbol spellings.</returns>
    public static string CanonicalOp(string op) => op switch {
        "*" or "×" => "*",
        "/" or "÷" => "/",
        "<>" or "≠" => "!=",
        "<=" or "≤" => "<=",
        ">=" or "≥" => ">=",
        "=" => "=",
        _ => op
    };

    /// <summary>
    /// Decimal, integer and rational negation each keep their kind. A Bag is negated item by item,
    /// recursively, and the first failing item's error is returned unchanged while the partial list
    /// is dropped. Text and Bool reach the domain error.
    /// </summary>
    public static EngineResult<Value> Negate(Value v) {
        switch (v.Kind) {
            case ValueKind.Decimal:
                return EngineResult<Value>.Ok(Value.Decimal(-v.AsDecimal));
            case ValueKind.BigInteger:
                return EngineResult<Value>.Ok(NumericValues.FromBigInteger(-v.AsBigInteger));
            case ValueKind.Rational:
                return EngineResult<Value>.Ok(Value.Rational(-v.AsRational));
            case ValueKind.Bag: {
                var items = new List<Value>(v.AsBag.Count);
                foreach (Value item in v.AsBag) {
                    EngineResult<Value> negated = Negate(item);
                    if (!negated.IsSuccess) return negated;
                    items.Add(negated.Value);
                }
                return EngineResult<Value>.Ok(Value.Bag(items));
            }
            default:
                return EngineResult<Value>.Fail(RunnerErrors.Domain("unary -", $"cannot negate a {v.Kind}"));
        }
    }

    /// <summary>
    /// Apply matches only canonical spellings such as "!=" and "&lt;=", so operators should pass
    /// through CanonicalOp first; a raw "≠" between two numbers would end at the
    /// unsupported-operator error.
    /// </summary>
    public static EngineResult<Value> Apply(string op, Value left, Value right) {
        // Checked before Bag lifting, so concat on a Bag renders the whole Bag as text: a Bag of 1
        // and 2 concat "x" gives "[1, 2]x" instead of mapping over the items.
        if (op == "concat") return Concat(left, right);
        // Equality also comes before Bag lifting, which is why a Bag operand reaches ApplyEquality
        // and fails there instead of being compared element-wise.
        if (op == "=" || op == "!=") return ApplyEquality(op, left, right);
        if (left.Kind == ValueKind.Bag || right.Kind == ValueKind.Bag)
            return ApplyBag(op, left, right);
        if (IsNumeric(left) && IsNumeric(right))
            return ApplyNumeric(op, left, right);
        // Reached when Text or Bool meets an arithmetic or comparison operator, or when a number
        // is paired with Text or Bool.
        return EngineResult<Value>.Fail(RunnerErrors.CrossDomain(op, left.Kind, right.Kind));
    }

    // `concat`: string concatenation of the operands' text renderings.
    private static EngineResult<Value> Concat(Value left, Value right)
        => EngineResult<Value>.Ok(Value.Text(Stringify(left) + Stringify(right)));

    /// <summary>
    /// Renders any Value for concat. Bools are upper-case, and numbers use the invariant culture,
    /// so the decimal separator is always '.'.
    /// </summary>
    private static string Stringify(Value v) {
        switch (v.Kind) {
            case ValueKind.Text:
                return v.AsText;
            case ValueKind.Bool:
                return v.AsBool ? "TRUE" : "FALSE";
            case ValueKind.Decimal:
                return v.AsDecimal.ToString(CultureInfo.InvariantCulture);
            case ValueKind.BigInteger:
                return v.AsBigInteger.ToString(CultureInfo.InvariantCulture);
            case ValueKind.Bag: {
                IReadOnlyList<Value> items = v.AsBag;
                var sb = new StringBuilder("[");
                // Nested Bags recurse: a Bag holding 1 and a Bag of 2 and 3 renders as "[1, [2,
                // 3]]".
                for (int i = 0; i < items.Count; i++) {
                    if (i > 0) sb.Append(", ");
                    sb.Append(Stringify(items[i]));
                }
                return sb.Append(']').ToString();
            }
            default:
                // Covers Rational and every other kind: the value is shown as a decimal when it
                // converts, otherwise through NumericValues.Describe.
                return NumericValues.TryToDecimal(v, out decimal d)
                    ? d.ToString(CultureInfo.InvariantCulture)
                    : NumericValues.Describe(v);
        }
    }

    // Scalar equality: numeric–numeric, Bool–Bool, Text–Text (ordinal). Any other pairing,
    // including a Bag operand, is a cross-domain error.
    private static EngineResult<Value> ApplyEquality(string op, Value left, Value right) {
        bool equal;
        // Numeric equality goes through CompareNumeric, so mixed numeric kinds compare by value,
        // not by kind.
        if (IsNumeric(left) && IsNumeric(right)) {
            equal = CompareNumeric(left, right) == 0;
        }
        else if (left.Kind == ValueKind.Bool && right.Kind == ValueKind.Bool) {
            equal = left.AsBool == right.AsBool;
        }
        else if (left.Kind == ValueKind.Text && right.Kind == ValueKind.Text) {
            equal = string.Equals(left.AsText, right.AsText, StringComparison.Ordinal);
        }
        else {
            return EngineResult<Value>.Fail(RunnerErrors.CrossDomain(op, left.Kind, right.Kind));
        }
        // "!=" is the negation of the same test.
        return EngineResult<Value>.Ok(Value.Bool(op == "=" ? equal : !equal));
    }

    private static EngineResult<Value> ApplyBag(string op, Value left, Value right) {
        if (left.Kind == ValueKind.Bag && right.Kind == ValueKind.Bag) {
            IReadOnlyList<Value> a = left.AsBag;
            IReadOnlyList<Value> b = right.AsBag;
            // The length check runs before any item is combined: [1, 2] + [1, 2, 3] fails
            // reporting 2 vs 3.
            if (a.Count != b.Count)
                return EngineResult<Value>.Fail(RunnerErrors.Dimension(
                    $"element-wise '{op}' needs equal-length Bags ({a.Count} vs {b.Count})"));
            var combined = new List<Value>(a.Count);
            for (int i = 0; i < a.Count; i++) {
                // ApplyBag never sees concat or equality, since Apply handles those first;
                // recursing through Apply lets items that are themselves Bags lift in turn.
                EngineResult<Value> item = Apply(op, a[i], b[i]);
                if (!item.IsSuccess) return item;
                combined.Add(item.Value);
            }
            return EngineResult<Value>.Ok(Value.Bag(combined));
        }
        bool bagIsLeft = left.Kind == ValueKind.Bag;
        IReadOnlyList<Value> items = (bagIsLeft ? left : right).AsBag;
        Value scalar = bagIsLeft ? right : left;
        var mapped = new List<Value>(items.Count);
        foreach (Value item in items) {
            // Operand order is kept for non-commutative operators: 10 - [1, 2] gives [9, 8], while
            // [1, 2] - 10 gives [-9, -8].
            EngineResult<Value> result = bagIsLeft ? Apply(op, item, scalar) : Apply(op, scalar, item);
            if (!result.IsSuccess) return result;
            mapped.Add(result.Value);
        }
        return EngineResult<Value>.Ok(Value.Bag(mapped));
    }

    private static EngineResult<Value> ApplyNumeric(string op, Value left, Value right) {
        // Exact BigInteger arithmetic applies only when both sides are integers. A Rational or
        // Decimal on either side sends +, - and * through decimal, so the result becomes a
        // Decimal.
        bool bothInteger =
            left.Kind == ValueKind.BigInteger && right.Kind == ValueKind.BigInteger;
        switch (op) {
            case "+":
                return bothInteger
                    ? EngineResult<Value>.Ok(NumericValues.FromBigInteger(left.AsBigInteger + right.AsBigInteger))
                    : DecimalOp(left, right, (a, b) => a + b, op);
            case "-":
                return bothInteger
                    ? EngineResult<Value>.Ok(NumericValues.FromBigInteger(left.AsBigInteger - right.AsBigInteger))
                    : DecimalOp(left, right, (a, b) => a - b, op);
            case "*":
                return bothInteger
                    ? EngineResult<Value>.Ok(NumericValues.FromBigInteger(left.AsBigInteger * right.AsBigInteger))
                    : DecimalOp(left, right, (a, b) => a * b, op);
            case "/":
                // Division never uses the integer path: 7 / 2 yields Decimal 3.5, not a truncated
                // integer.
                return Divide(left, right);
            case "^":
                return Power(left, right);
            // The comparison operators return Bool values, not numbers.
            case "<":
                return Compare(left, right, c => c < 0);
            case ">":
                return Compare(left, right, c => c > 0);
            case "<=":
                return Compare(left, right, c => c <= 0);
            case ">=":
                return Compare(left, right, c => c >= 0);
            default:
                return EngineResult<Value>.Fail(RunnerErrors.Domain("operator " + op, "unsupported binary operator"));
        }
    }

    /// <summary>
    /// Tries decimal first. When an operand cannot be converted to decimal, or the operation
    /// overflows (two values near decimal.MaxValue multiplied), the same operation is redone in
    /// double.
    /// </summary>
    private static EngineResult<Value> DecimalOp(Value left, Value right,
        Func<decimal, decimal, decimal> f, string op) {
        if (!NumericValues.TryToDecimal(left, out decimal a) ||
            !NumericValues.TryToDecimal(right, out decimal b)) {
            return DoubleFallback(left, right, op);
        }
        try {
            return EngineResult<Value>.Ok(Value.Decimal(f(a, b)));
        }
        catch (OverflowException) {
            return DoubleFallback(left, right, op);
        }
    }

    /// <summary>
    /// Only DecimalOp calls this, and only with +, - or *, so the default arm is multiplication.
    /// The operand description labels the result for NumericValues.FromDouble.
    /// </summary>
    private static EngineResult<Value> DoubleFallback(Value left, Value right, string op) {
        double l = NumericValues.ToDouble(left);
        double r = NumericValues.ToDouble(right);
        double result = op switch {
            "+" => l + r,
            "-" => l - r,
            _ => l * r
        };
        return NumericValues.FromDouble(result,
            $"{NumericValues.Describe(left)} {op} {NumericValues.Describe(right)}");
    }

    private static EngineResult<Value> Divide(Value left, Value right) {
        if (!NumericValues.TryToDecimal(left, out decimal a) ||
            !NumericValues.TryToDecimal(right, out decimal b)) {
            double rd = NumericValues.ToDouble(right);
            // A zero divisor is rejected on the double path too, so x / 0 is reported as an error
            // rather than producing an infinity.
            if (rd == 0) {
                return EngineResult<Value>.Fail(RunnerErrors.DivideByZero(
                    NumericValues.Describe(left) + " / " + NumericValues.Describe(right)));
            }
            return NumericValues.FromDouble(NumericValues.ToDouble(left) / rd,
                NumericValues.Describe(left) + " / " + NumericValues.Describe(right));
        }
        if (b == 0m) {
            return EngineResult<Value>.Fail(RunnerErrors.DivideByZero(
                NumericValues.Describe(left) + " / " + NumericValues.Describe(right)));
        }
        try {
            return EngineResult<Value>.Ok(Value.Decimal(a / b));
        }
        catch (OverflowException) {
            // A decimal quotient that overflows, such as a very large value divided by a tiny one,
            // is retried in double.
            return NumericValues.FromDouble(NumericValues.ToDouble(left) / NumericValues.ToDouble(right),
                NumericValues.Describe(left) + " / " + NumericValues.Describe(right));
        }
    }

    private static EngineResult<Value> Power(Value left, Value right) {
        // Exponentiation always runs in double through Math.Pow, even for integer operands, so 2 ^
        // 3 is computed as the double 8 before FromDouble converts it.
        double b = NumericValues.ToDouble(left);
        double e = NumericValues.ToDouble(right);
        return NumericValues.FromDouble(Math.Pow(b, e),
            NumericValues.Describe(left) + " ^ " + NumericValues.Describe(right));
    }

    private static EngineResult<Value> Compare(Value left, Value right, Func<int, bool> predicate) =>
        EngineResult<Value>.Ok(Value.Bool(predicate(CompareNumeric(left, right))));

    /// <returns>
    /// Three-way numeric comparison: exact for two integers or for operands that both convert to
    /// decimal; otherwise compared as doubles.
    /// </returns>
    private static int CompareNumeric(Value left, Value right) {
        // Integers are checked first, so values beyond decimal's range still compare exactly.
        if (left.Kind == ValueKind.BigInteger && right.Kind == ValueKind.BigInteger)
            return left.AsBigInteger.CompareTo(right.AsBigInteger);
        if (NumericValues.TryToDecimal(left, out decimal ld) &&
            NumericValues.TryToDecimal(right, out decimal rd)) {
            return ld.CompareTo(rd);
        }
        // Last resort; any digits beyond double precision are lost, so two large distinct values
        // can compare equal here.
        return NumericValues.ToDouble(left).CompareTo(NumericValues.ToDouble(right));
    }

    /// <summary>
    /// Bool and Text are not numeric, so Apply never sends them to arithmetic.
    /// </summary>
    private static bool IsNumeric(Value v) => v.Kind is ValueKind.Decimal or
        ValueKind.BigInteger or ValueKind.Rational;
    }
