using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Financial;

/// <summary>
/// Quarter, month and year boundary functions over the surface
/// <see cref="ValueKind.Date"/>, usable both as predicates and as emitters of
/// boundary dates.
/// </summary>
/// <remarks>
/// <para><b>Calendar quarters</b> are Gregorian.</para>
/// <para><b>Vocabulary:</b> <c>quarter_end(d)</c>, <c>month_end(d)</c>,
/// <c>year_end(d)</c> emit the last day of <c>d</c>'s quarter, month, or year;
/// <c>is_quarter_end(d)</c> and <c>is_month_end(d)</c> are the last-day predicates;
/// <c>fiscal_quarter(d, fiscal_year_start)</c> is the 1–4 quarter of <c>d</c>
/// within the fiscal year beginning in <c>fiscal_year_start</c>. All are
/// deterministic: no clock read, no ambient state.</para>
/// </remarks>
internal static class FiscalCalendar
{
    /// <summary>
    /// Dates are emitted at midnight with a zero offset.
    /// </summary>
    private static Value DateValue(int year, int month, int day) =>
        Value.Date(new DateTimeOffset(year, month, day, 0, 0, 0, TimeSpan.Zero));

    /// <summary>Last day of the quarter containing the date.</summary>
    public static EngineResult<Value> QuarterEnd(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadDate(args[0], "quarter_end", "date", out var d, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Rounds the month up to 3, 6, 9 or 12. Example: month 5 gives (4/3+1)*3 = 6.
        var quarterLastMonth = ((d.Month - 1) / 3 + 1) * 3;
        // DaysInMonth follows the year, so leap years are respected. The quarter-end months only
        // ever return 30 or 31.
        var day = DateTime.DaysInMonth(d.Year, quarterLastMonth);
        return EngineResult<Value>.Ok(DateValue(d.Year, quarterLastMonth, day));
    }

    /// <summary>Last day of the month containing the date.</summary>
    public static EngineResult<Value> MonthEnd(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadDate(args[0], "month_end", "date", out var d, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        var day = DateTime.DaysInMonth(d.Year, d.Month);
        return EngineResult<Value>.Ok(DateValue(d.Year, d.Month, day));
    }

    /// <summary>Last day (December 31) of the year containing the date.</summary>
    public static EngineResult<Value> YearEnd(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadDate(args[0], "year_end", "date", out var d, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        return EngineResult<Value>.Ok(DateValue(d.Year, 12, 31));
    }

    /// <summary>Whether the date is the last day of its calendar quarter.</summary>
    public static EngineResult<Value> IsQuarterEnd(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadDate(args[0], "is_quarter_end", "date", out var d, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Uses the same rounding as QuarterEnd, so the predicate and the emitter agree on every
        // date.
        var quarterLastMonth = ((d.Month - 1) / 3 + 1) * 3;
        return EngineResult<Value>.Ok(Value.Bool(
            d.Month == quarterLastMonth && d.Day == DateTime.DaysInMonth(d.Year, quarterLastMonth)));
    }

    /// <summary>Whether the date is the last day of its month.</summary>
    public static EngineResult<Value> IsMonthEnd(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadDate(args[0], "is_month_end", "date", out var d, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        return EngineResult<Value>.Ok(Value.Bool(d.Day == DateTime.DaysInMonth(d.Year, d.Month)));
    }

    /// <summary>
    /// The 1–4 fiscal quarter of the date within the fiscal year beginning in
    /// <c>fiscal_year_start</c>. A fiscal year starting in January is identical to
    /// the calendar quarter.
    /// </summary>
    public static EngineResult<Value> FiscalQuarter(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadDate(args[0], "fiscal_quarter", "date", out var d, out var error)
            || !FinancialValues.TryReadInt(args[1], "fiscal_quarter", "fiscal year start month", out var start, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // This runs after both reads, so a wrong argument type is reported before an out-of-range
        // month.
        if (start < 1 || start > 12)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("fiscal_quarter", "fiscal year start month must be in 1..12"));
        }

        // Counts months since the fiscal start, wrapped into 0..11. C# % can return a negative
        // value, hence the +12 and the second %12. Example: start 4, February gives (2-4)%12 = -2,
        // then 10, then 10/3+1 = 4.
        return EngineResult<Value>.Ok(Value.Decimal((((d.Month - start) % 12 + 12) % 12) / 3 + 1));
    }
}
