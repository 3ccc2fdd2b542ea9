/*
 * Implements text, date and missing-value builtins over engine Values. Each reads its arguments
 * through the DateBagTextValues readers and returns the reader's error, labelled with the function
 * and parameter names, when a read fails.
 */
namespace Meldero.Engine.Leibniz.DateBagText;

using System.Globalization;

internal static class TextBoolOps
{
    /// <summary>
    /// Reads args[0] with no type check, so any value is accepted.
    /// </summary>
    public static EngineResult<Value> IsMissing(IReadOnlyList<Value> args) =>
        EngineResult<Value>.Ok(DateBagTextValues.BoolValue(DateBagTextValues.IsMissing(args[0])));

    public static EngineResult<Value> CountPresent(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadBag(args[0], "count_present", "bag", out var items, out var err)) return EngineResult<Value>.Fail(err!);
        // An empty bag, or one holding only missing items, yields 0.
        return EngineResult<Value>.Ok(DateBagTextValues.IntValue(items.Count(v => !DateBagTextValues.IsMissing(v))));
    }

    public static EngineResult<Value> TextEqual(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadText(args[0], "text_equal", "a", out var a, out var err)) return EngineResult<Value>.Fail(err!);
        if (!DateBagTextValues.TryReadText(args[1], "text_equal", "b", out var b, out err)) return EngineResult<Value>.Fail(err!);
        // Ordinal comparison has no case folding or culture rules, so "a" and "A" are unequal.
        return EngineResult<Value>.Ok(DateBagTextValues.BoolValue(string.Equals(a, b, StringComparison.Ordinal)));
    }

    public static EngineResult<Value> DateIso(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadDate(args[0], "date_iso", "d", out var d, out var err)) return EngineResult<Value>.Fail(err!);
        return EngineResult<Value>.Ok(DateBagTextValues.TextValue(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
    }

    public static EngineResult<Value> DateTimeStr(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadDate(args[0], "date_time_str", "d", out var d, out var err)) return EngineResult<Value>.Fail(err!);
        // zzz appends the UTC offset as +hh:mm, and HH is a 24-hour clock.
        return EngineResult<Value>.Ok(DateBagTextValues.TextValue(d.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)));
    }

    public static EngineResult<Value> TimeStr(IReadOnlyList<Value> args)
    {
        if (!DateBagTextValues.TryReadDate(args[0], "time_str", "d", out var d, out var err)) return EngineResult<Value>.Fail(err!);
        return EngineResult<Value>.Ok(DateBagTextValues.TextValue(d.ToString("HH:mm:ss", CultureInfo.InvariantCulture)));
    }
}
