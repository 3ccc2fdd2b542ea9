/*
 * Computes the date a given number of days after a reference date. It reads the reference date and
 * an integer day count, parses an optional day-count convention, and rejects every convention
 * except ACT/ACT. It then adds the days and returns the date, turning a result outside the
 * supported range into a domain error.
 */
using System.Collections.Generic;
using Meldero.Engine.Leibniz.Ir;

namespace Meldero.Engine.Leibniz.Financial
{
    /// <summary>
    /// The date category of the financial functions.
    /// </summary>
    internal static class DateFunctions
    {
        /// <summary>
        /// <c>date_from_dbd(reference_date, dbd[, dbasis])</c>: the
        /// date dbd days after the reference date, under ACT only.
        /// </summary>
        public static EngineResult<Value> DateFromDbd(IReadOnlyList<Value> args)
        {
            if (!FinancialValues.TryReadDate(args[0], "date_from_dbd", "reference date", out var reference, out var error)
                || !FinancialValues.TryReadInt(args[1], "date_from_dbd", "days between", out int dbd, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            // An empty convention name parses as ACT/ACT, and ACT, ACTACT and ACT/ACT in any case
            // all map to it.
            if (!FinancialValues.TryReadOptionalText(args, 2, "date_from_dbd", "day-count convention", out string? dayCount, out error)
                || !BondDayCount.TryParseConvention(dayCount, "date_from_dbd", out var convention, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            if (convention != BondDayCount.Convention.ActAct)
            {
                return EngineResult<Value>.Fail(FinancialErrors.Domain(
                    "date_from_dbd",
                    "date_from_dbd supports only the ACT (actual-day) basis; "
                    + "a non-ACT day-count has no unique inverse date"));
            }

            try
            {
                // A negative dbd moves backward, and a dbd of 0 returns the reference date itself.
                var result = reference.AddDays(dbd);
                // The date is wrapped as midnight with a zero offset, so the value carries no time
                // of day or zone shift.
                return EngineResult<Value>.Ok(Value.Date(
                    new System.DateTimeOffset(
                        result.Year, result.Month, result.Day,
                        0, 0, 0, System.TimeSpan.Zero)));
            }
            // DateOnly.AddDays throws ArgumentOutOfRangeException when the
            // result leaves the supported date range.
            catch (System.ArgumentOutOfRangeException)
            {
                return EngineResult<Value>.Fail(FinancialErrors.Domain(
                    "date_from_dbd", "resulting date is outside the supported date range"));
            }
        }
    }
}
