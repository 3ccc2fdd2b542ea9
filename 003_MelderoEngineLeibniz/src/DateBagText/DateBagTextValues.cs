/*
 * Thin wrappers over Value for the date, bag and text functions. The builders map each result type
 * onto a Value kind, storing integers as decimals. Each TryRead checks the kind and fills the out
 * value with the content or a neutral default. On a mismatch it returns a cross-domain coercion
 * error naming the function and the argument role.
 */
namespace Meldero.Engine.Leibniz.DateBagText;

/// <summary>Reads and builds <see cref="Value"/>s for the date, bag and text functions.</summary>
internal static class DateBagTextValues
{
    public static bool IsMissing(Value v) => v.Kind == ValueKind.Missing;

    public static Value Missing() => Value.Missing();

    /// <summary>
    /// Integers are stored as Decimal values; TryReadInt is how they are read back.
    /// </summary>
    public static Value IntValue(long v) => Value.Decimal(v);

    public static Value DecimalValue(decimal v) => Value.Decimal(v);

    public static Value BoolValue(bool b) => Value.Bool(b);

    public static Value TextValue(string s) => Value.Text(s);

    public static Value DateValue(DateTimeOffset d) => Value.Date(d);

    public static bool TryReadBag(Value v, string function, string role, out IReadOnlyList<Value> items, out EngineError? error)
    {
        // On a kind mismatch, items is an empty array rather than null.
        items = v.Kind == ValueKind.Bag ? v.AsBag : Array.Empty<Value>();
        error = v.Kind == ValueKind.Bag ? null : Coercion(v, "Bag", function, role);
        return error is null;
    }

    /// <summary>Accepts a Num with no fractional part.</summary>
    public static bool TryReadInt(Value v, string function, string role, out long value, out EngineError? error)
    {
        value = 0;
        if (v.Kind != ValueKind.Decimal)
        {
            error = Coercion(v, "Int", function, role);
            return false;
        }
        // The decimal must be whole and fit a long. Both 2.5 and 1e20 fail here with the same
        // coercion error.
        if (v.AsDecimal != Math.Truncate(v.AsDecimal) || v.AsDecimal < long.MinValue || v.AsDecimal > long.MaxValue)
        {
            error = DateBagTextErrors.CrossDomainCoercion("a fractional Num", "Int", $"{function} ({role})");
            return false;
        }
        value = (long)v.AsDecimal;
        error = null;
        return true;
    }

    public static bool TryReadText(Value v, string function, string role, out string text, out EngineError? error)
    {
        text = v.Kind == ValueKind.Text ? v.AsText : string.Empty;
        error = v.Kind == ValueKind.Text ? null : Coercion(v, "Text", function, role);
        return error is null;
    }

    public static bool TryReadDate(Value v, string function, string role, out DateTimeOffset date, out EngineError? error)
    {
        date = v.Kind == ValueKind.Date ? v.AsDate : default;
        error = v.Kind == ValueKind.Date ? null : Coercion(v, "Date", function, role);
        return error is null;
    }

    /// <summary>
    /// The context reads "function (role)", for example "f (text)", and the from slot is the actual
    /// kind's name.
    /// </summary>
    private static EngineError Coercion(Value v, string to, string function, string role) =>
        DateBagTextErrors.CrossDomainCoercion(v.Kind.ToString(), to, $"{function} ({role})");
}
