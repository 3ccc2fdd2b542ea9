using System.Collections.Generic;

namespace Meldero.Engine.Leibniz.Financial
{
    /// <summary>
    /// Shared day-count machinery for the fixed-income (bond) functions — Boole's
    /// Chapter 25 specifics (semiannual coupons, the fractional coupon
    /// period, day-count conventions).
    /// <para>
    /// Day-count convention names are accepted in any case.
    /// </para>
    /// </summary>
    internal static class BondDayCount
    {
        /// <summary>The supported day-count conventions.</summary>
        public enum Convention
        {
            /// <summary>ACT/ACT — the actual number of days.</summary>
            ActAct = 0,

            /// <summary>30/360 — the US Bond convention, 30 days per month and 360 per year.</summary>
            Thirty360 = 1,

            /// <summary>ACT/360 — the actual number of days, 360 days per year.</summary>
            Act360 = 2,

            /// <summary>ACT/365 — same actual number of days, 365 days per year.</summary>
            Act365 = 3,
        }

        /// <summary>
        /// Parses day-count convention names, case-insensitively. An empty name
        /// means ACT/ACT. Accepted spellings: ACT/ACT (ACTACT, ACT),
        /// 30/360 (30360), ACT/360 (ACT360), ACT/365 (ACT365).
        /// </summary>
        public static bool TryParseConvention(
            string? name,
            string function,
            out Convention convention,
            out EngineError? error)
        {
            // A null or empty name maps to ACT/ACT before any trimming, so a whitespace-only name
            // is trimmed to an empty string and falls through to the unknown-convention error.
            error = null;
            if (string.IsNullOrEmpty(name))
            {
                convention = Convention.ActAct;
                return true;
            }

            // Trimming and upper-casing with the invariant culture is what makes the spellings
            // case-insensitive; padded names such as " act/360 " are accepted.
            switch (name.Trim().ToUpperInvariant())
            {
                case "ACT/ACT":
                case "ACTACT":
                case "ACT":
                    convention = Convention.ActAct;
                    return true;
                case "30/360":
                case "30360":
                    convention = Convention.Thirty360;
                    return true;
                case "ACT/360":
                case "ACT360":
                    convention = Convention.Act360;
                    return true;
                case "ACT/365":
                case "ACT365":
                    convention = Convention.Act365;
                    return true;
                default:
                    // The out parameter still has to be assigned on failure. ACT/ACT here is only
                    // a placeholder, and callers check the return value.
                    convention = Convention.ActAct;
                    error = FinancialErrors.Domain(
                        function,
                        "unknown day-count convention '" + name + "'");
                    return false;
            }
        }

        /// <summary>
        /// The day count between two dates under a convention; 30/360 follows
        /// the US 30/360 month-end rules, every other convention counts
        /// actual days.
        /// </summary>
        private static double DayCount(System.DateOnly from, System.DateOnly to, Convention convention)
        {
            // The 30/360 month-end rules below have to be applied in this order. Both February
            // ends are set to 30 before the 31st checks run, and d1 is clamped last, so that the
            // d2 rule sees the original d1 of 31.
            if (convention == Convention.Thirty360)
            {
                int y1 = from.Year, m1 = from.Month, d1 = from.Day;
                int y2 = to.Year, m2 = to.Month, d2 = to.Day;
                if (IsLastDayOfFebruary(from)) d1 = 30;
                // The end date's February end only becomes 30 when the start date is also a
                // February end. For example, 28 Feb to 28 Feb of a later non-leap year gives d1 =
                // d2 = 30.
                if (IsLastDayOfFebruary(to) && IsLastDayOfFebruary(from)) d2 = 30;
                if (d2 == 31)
                {
                    // A 31st end date is only moved to 30 when the start day is already 30 or 31.
                    // Example: 31 Jan to 31 Mar gives 60 days, but 15 Jan to 31 Mar gives 76.
                    if (d1 == 30 || d1 == 31) d2 = 30;
                }

                if (d1 == 31) d1 = 30;

                return (y2 - y1) * 360.0 + (m2 - m1) * 30.0 + (d2 - d1);
            }

            // ACT/360 and ACT/365 produce the same count as ACT/ACT. Their year basis enters
            // through the period length E, which TryComputePeriodTerms sets to basis / m.
            return to.DayNumber - from.DayNumber; // ACT, ACT/360, ACT/365: actual days
        }

        private static bool IsLastDayOfFebruary(System.DateOnly d)
        {
            return d.Month == 2 && d.Day == System.DateTime.DaysInMonth(d.Year, d.Month);
        }

        private static System.DateOnly AddMonthsClamped(System.DateOnly d, int months)
        {
            // Months are counted from year 0 so that negative offsets cross year boundaries
            // through plain division. Example: March 2025 minus 6 months gives total 24302, which
            // is year 2025 and month 3 minus 6, i.e. September 2024.
            int total = d.Year * 12 + (d.Month - 1) + months;
            int y = total / 12;
            int m = total % 12 + 1;
            // The day is clamped to the target month's length. For example, 31 Aug minus 6 months
            // becomes 28 or 29 Feb instead of throwing.
            int day = System.Math.Min(d.Day, System.DateTime.DaysInMonth(y, m));
            return new System.DateOnly(y, m, day);
        }

        /// <summary>
        /// Computes the coupon-period terms for a bond: the number of coupon
        /// payments remaining (<c>n</c>), and the day-count ratios
        /// <c>A/E</c> (accrued), <c>DSC/E</c> and <c>DSR/E</c> (to the coupon and
        /// redemption dates) under a <paramref name="convention"/>.
        /// <para>
        /// The coupon dates step back from the redemption date in whole
        /// periods of <c>12 / m</c> months; the denominator <c>E</c> (the
        /// length of the coupon period containing the settlement date)
        /// divides all three numerators.
        /// </para>
        /// </summary>
        public static bool TryComputePeriodTerms(
            System.DateOnly settlement,
            System.DateOnly redemption,
            int m,
            Convention convention,
            string function,
            out int n,
            out double aOverE,
            out double dscOverE,
            out double dsrOverE,
            out EngineError? error)
        {
            n = 0;
            aOverE = dscOverE = dsrOverE = 0.0;
            error = null;
            if (m != 1 && m != 2)
            {
                error = FinancialErrors.Domain(
                    function,
                    "coupon frequency M must be 1 (annual) or 2 (semi-annual)");
                return false;
            }

            if (settlement >= redemption)
            {
                error = FinancialErrors.Domain(
                    function,
                    "settlement date must be before redemption date");
                return false;
            }

            // With m restricted to 1 or 2, the period is 12 or 6 months and the division is always
            // exact.
            int periodMonths = 12 / m;

            // n = periods remaining to redemption, counted down from the
            // redemption date in whole periods.
            System.DateOnly cursor = redemption;
            int steps = 0;
            while (cursor > settlement)
            {
                steps++;
                // Each coupon date is stepped from the redemption date itself, not from the
                // previous cursor. This stops day clamping from accumulating: a 31 Aug redemption
                // gives 28 Feb and then 31 Aug again, not 28 Aug.
                System.DateOnly prev = AddMonthsClamped(redemption, -steps * periodMonths);

                // The first stepped date on or before settlement is the previous coupon date. The
                // cursor is then the next coupon date after settlement, and steps is the number of
                // coupons still to be paid.
                if (prev <= settlement)
                {
                    System.DateOnly previousCoupon = prev;
                    double e = convention == Convention.Act360 ? 360.0 / m
                        : convention == Convention.Act365 ? 365.0 / m
                        : DayCount(previousCoupon, cursor, convention);
                    double ed = DayCount(previousCoupon, settlement, convention);
                    double dsc = DayCount(settlement, cursor, convention);
                    double dsr = DayCount(settlement, redemption, convention);
                    // A zero-length period can arise under 30/360 month-end adjustments. It would
                    // make every ratio divide by zero.
                    if (e <= 0.0)
                    {
                        error = FinancialErrors.Domain(
                            function, "degenerate coupon period (zero length)");
                        return false;
                    }

                    n = steps;
                    aOverE = ed / e;
                    dscOverE = dsc / e;
                    dsrOverE = dsr / e;
                    return true;
                }

                cursor = prev;
            }

            // The loop only ends without returning if the cursor reaches settlement without being
            // passed. Since settlement < redemption and each step moves backwards, this exit is a
            // guard rather than an expected path.
            error = FinancialErrors.Domain(
                function, "could not place settlement within the coupon schedule");
            return false;
        }
    }

    /// <summary>
    /// The fixed-income (bond) pricing formulas, shared by the individual bond
    /// functions. Pure formulas — argument parsing and day-count period terms
    /// live in the callers.
    /// </summary>
    internal static class BondMath
    {
        /// <summary>
        /// The bond price: <c>cpn</c>/<c>yld</c>
        /// are percentages, <paramref name="n"/> is the number of coupon
        /// payments remaining (&#8805; 1), <paramref name="m"/> the coupon
        /// frequency (M = 1 or 2), and <paramref name="rv"/> the redemption
        /// value. The day-count ratios come from the period terms.
        /// </summary>
        public static double Price(
            double cpn,
            double yld,
            int n,
            double m,
            double rv,
            double aOverE,
            double dscOverE,
            double dsrOverE)
        {
            double c = cpn / 100.0;
            double i = yld / 100.0;
            // ira is the coupon paid per period per 100 face. For example, cpn 6 and m 2 give 3.
            double ira = 100.0 * c / m;
            if (n <= 1)
            {
                // With one coupon left, the bond is priced with simple interest over DSR/E periods
                // instead of compounding. The accrued portion is then subtracted, which gives a
                // clean price.
                return (rv + ira) / (1.0 + dsrOverE * (i / m)) - aOverE * ira;
            }

            double adjustedRate = i / m;
            // The redemption value is discounted n−1+DSC/E periods, i.e. to the final coupon date.
            // For example, n 3 and DSC/E 0.4 give an exponent of 2.4.
            double pv = rv / System.Math.Pow(1.0 + adjustedRate, n - 1 + dscOverE);
            double sumPvCoupons = 0.0;
            for (int j = 1; j <= n; j++)
            {
                sumPvCoupons += ira / System.Math.Pow(1.0 + adjustedRate, j - 1 + dscOverE);
            }

            // Subtracting the accrued interest gives the clean price. Convexity adds it back to
            // get the full price.
            return pv + sumPvCoupons - ira * aOverE;
        }

        /// <summary>The accrued interest: <c>100·I/M·A/E</c>.</summary>
        public static double AccruedInterest(double cpn, double m, double aOverE)
        {
            double c = cpn / 100.0;
            return 100.0 * (c / m) * aOverE;
        }

        /// <summary>
        /// The closed-form yield for a single remaining coupon date:
        /// <c>YLD/100 = ((RV/100 + I/M) − (PRI/100 + A/E·I/M)) / (PRI/100 + A/E·I/M) · (M/(DSR/E))</c>.
        /// </summary>
        public static double YieldShort(
            double cpn,
            double pri,
            double m,
            double rv,
            double aOverE,
            double dsrOverE)
        {
            double iPerM = cpn / 100.0 / m;
            double y = rv / 100.0 + iPerM;
            double p = pri / 100.0 + aOverE * iPerM;
            // dsrOverE is never 0 here, because settlement is strictly before redemption. A price
            // that makes p equal to 0 has no guard, though.
            return (y - p) / p * (m / dsrOverE) * 100.0;
        }

        /// <summary>
        /// Solves the pricing formula for the yield matching
        /// <paramref name="targetPrice"/> by Newton-Raphson with a bisection
        /// fallback (the formula is not solvable in closed form for n &gt; 1).
        /// </summary>
        /// <returns>
        /// <c>true</c> with <paramref name="yldPercent"/> set when the solver
        /// converges within the yield range [-99, 1000] percent; <c>false</c> when
        /// no convergence is reached.
        /// </returns>
        public static bool YieldLong(
            double cpn,
            double targetPrice,
            int n,
            double m,
            double rv,
            double aOverE,
            double dscOverE,
            double dsrOverE,
            double tolerance,
            int maxIterations,
            out double yldPercent)
        {
            // The solver starts at a 10% yield with a derivative step of 1.0, and searches between
            // −99% and 1000%. At −100% the discount base 1+i/m would hit zero for m = 1.
            return Solve.NewtonWithBisection(
                yldGuessPercent =>
                    Price(cpn, yldGuessPercent, n, m, rv, aOverE, dscOverE, dsrOverE)
                    - targetPrice,
                10.0,
                -99.0,
                1000.0,
                tolerance,
                1.0,
                maxIterations,
                out yldPercent);
        }

        /// <summary>
        /// Modified duration: the single-remaining-payment formula for n = 1,
        /// and for n &gt; 1 the present-value-weighted time in years over all
        /// remaining cash flows — each cash flow discounted by
        /// <c>(1+yld/(100·m))^(j−1+DSC/E)</c> — divided by
        /// <c>(1+yld/(100·m))</c>.
        /// </summary>
        public static double ModifiedDuration(
            double cpn,
            double yld,
            int n,
            double m,
            double rv,
            double aOverE,
            double dscOverE,
            double dsrOverE)
        {
            double c = cpn / 100.0;
            double i = yld / 100.0 / m;
            double ira = 100.0 * c / m;
            if (n <= 1)
            {
                // For n = 1 this is the time to redemption in years, DSR/E/m, divided by the
                // simple-interest growth factor.
                return dsrOverE / m / (1.0 + dsrOverE * i);
            }

            double sumWeightedPv = 0.0;
            double sumPv = 0.0;
            for (int j = 1; j <= n; j++)
            {
                // The redemption value is added only to the last coupon flow.
                double cashFlow = ira + (j == n ? rv : 0.0);
                double k = j - 1 + dscOverE;
                double pv = cashFlow / System.Math.Pow(1.0 + i, k);
                double tYears = k / m;
                sumWeightedPv += tYears * pv;
                sumPv += pv;
            }

            // Dividing by 1+i turns the Macaulay duration into the modified duration.
            return sumWeightedPv / sumPv / (1.0 + i);
        }

        /// <summary>
        /// Convexity: the single-remaining-payment formula for n = 1, and for
        /// n &gt; 1 the sum over all remaining cash flows of
        /// <c>cashFlow·(k/m)·(k/m + 1/m)</c> discounted by
        /// <c>(1+yld/(100·m))^k</c> with <c>k = j−1+DSC/E</c>, divided by the
        /// price-plus-accrued and <c>(1+yld/(100·m))²</c>.
        /// </summary>
        public static double Convexity(
            double cpn,
            double yld,
            int n,
            double m,
            double rv,
            double aOverE,
            double dscOverE,
            double dsrOverE)
        {
            double c = cpn / 100.0;
            double i = yld / 100.0 / m;
            double ira = 100.0 * c / m;
            if (n <= 1)
            {
                double denMin = dsrOverE / m;
                double denom = (1.0 + dsrOverE * i);
                return 2.0 * denMin * denMin / (denom * denom);
            }

            // The denominator needs the full (dirty) price, so the accrued interest is added back
            // onto the clean price from Price.
            double pricePlusAi = Price(cpn, yld, n, m, rv, aOverE, dscOverE, dsrOverE)
                + AccruedInterest(cpn, m, aOverE);
            double sum = 0.0;
            for (int j = 1; j <= n; j++)
            {
                double cashFlow = ira + (j == n ? rv : 0.0);
                double t2 = j - 1 + dscOverE;
                double tYears = t2 / m;
                sum += cashFlow * tYears * (tYears + 1.0 / m)
                    / System.Math.Pow(1.0 + i, t2);
            }

            return sum / (pricePlusAi * System.Math.Pow(1.0 + i, 2.0));
        }
    }

    /// <summary>The fixed-income (bond) category.</summary>
    internal static class Bonds
    {
        /// <summary>Newton-Raphson tolerance for the yield solver.</summary>
        private const double SolverTolerance = 1e-9;

        /// <summary>
        /// This cap is also the iteration count reported in the convergence error.
        /// </summary>
        private const int SolverMaxIterations = 1000;

        /// <summary>
        /// Parses the common bond arguments starting at
        /// <paramref name="dateStart"/>: redemption date, settlement date,
        /// coupons per year, optional redemption value, optional day-count
        /// convention. Derives the coupon-period terms from them.
        /// </summary>
        private static bool TryReadBondTerms(
            IReadOnlyList<Value> args,
            int dateStart,
            string function,
            out int n,
            out double m,
            out double rv,
            out double aOverE,
            out double dscOverE,
            out double dsrOverE,
            out EngineError? error)
        {
            n = 0;
            m = rv = aOverE = dscOverE = dsrOverE = 0.0;

            // The redemption date comes before the settlement date in the argument order, and
            // every bond function depends on that order.
            if (!FinancialValues.TryReadDate(args[dateStart], function, "redemption date", out var maturity, out error))
            {
                return false;
            }

            if (!FinancialValues.TryReadDate(args[dateStart + 1], function, "settlement date", out var settlement, out error))
            {
                return false;
            }

            if (!FinancialValues.TryReadInt(args[dateStart + 2], function, "coupon frequency M", out int freq, out error))
            {
                return false;
            }

            // When the optional argument is absent, the redemption value defaults to 100 per 100
            // face.
            rv = 100.0;
            if (args.Count > dateStart + 3
                && !FinancialValues.TryReadScalar(args[dateStart + 3], function, "redemption value", out rv, out error))
            {
                return false;
            }

            if (!FinancialValues.TryReadOptionalText(args, dateStart + 4, function, "day-count convention", out string? dayCount, out error))
            {
                return false;
            }

            if (!BondDayCount.TryParseConvention(dayCount, function, out var convention, out error))
            {
                return false;
            }

            if (!BondDayCount.TryComputePeriodTerms(
                    settlement, maturity, freq, convention, function,
                    out n, out aOverE, out dscOverE, out dsrOverE, out error))
            {
                return false;
            }

            // freq is only copied out after TryComputePeriodTerms has checked that it is 1 or 2.
            m = freq;
            return true;
        }

        public static EngineResult<Value> Price(IReadOnlyList<Value> args)
        {
            if (!FinancialValues.TryReadScalar(args[0], "bond_price", "coupon rate", out double cpn, out var error)
                || !FinancialValues.TryReadScalar(args[1], "bond_price", "yield", out double yld, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            if (!TryReadBondTerms(args, 2, "bond_price",
                    out int n, out double m, out double rv,
                    out double aOverE, out double dscOverE, out double dsrOverE, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            double price = BondMath.Price(cpn, yld, n, m, rv, aOverE, dscOverE, dsrOverE);
            return FinancialValues.Scalar(price, "bond_price");
        }

        public static EngineResult<Value> Yield(IReadOnlyList<Value> args)
        {
            if (!FinancialValues.TryReadScalar(args[0], "bond_yield", "coupon rate", out double cpn, out var error)
                || !FinancialValues.TryReadScalar(args[1], "bond_yield", "price", out double pri, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            if (!TryReadBondTerms(args, 2, "bond_yield",
                    out int n, out double m, out double rv,
                    out double aOverE, out double dscOverE, out double dsrOverE, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            // With one coupon left, the yield has a closed form and the solver is skipped.
            if (n <= 1)
            {
                return FinancialValues.Scalar(
                    BondMath.YieldShort(cpn, pri, m, rv, aOverE, dsrOverE), "bond_yield");
            }

            if (!BondMath.YieldLong(
                    cpn, pri, n, m, rv, aOverE, dscOverE, dsrOverE,
                    SolverTolerance, SolverMaxIterations, out double yld))
            {
                return EngineResult<Value>.Fail(FinancialErrors.Convergence(
                    "bond_yield Newton-Raphson", SolverMaxIterations));
            }

            return FinancialValues.Scalar(yld, "bond_yield");
        }

        public static EngineResult<Value> AccruedInterest(IReadOnlyList<Value> args)
        {
            if (!FinancialValues.TryReadScalar(args[0], "bond_ai", "coupon rate", out double cpn, out var error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            if (!TryReadBondTerms(args, 1, "bond_ai",
                    out int n, out double m, out double rv,
                    out double aOverE, out double dscOverE, out double dsrOverE, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            return FinancialValues.Scalar(BondMath.AccruedInterest(cpn, m, aOverE), "bond_ai");
        }

        public static EngineResult<Value> Duration(IReadOnlyList<Value> args)
        {
            if (!FinancialValues.TryReadScalar(args[0], "bond_duration", "coupon rate", out double cpn, out var error)
                || !FinancialValues.TryReadScalar(args[1], "bond_duration", "yield", out double yld, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            if (!TryReadBondTerms(args, 2, "bond_duration",
                    out int n, out double m, out double rv,
                    out double aOverE, out double dscOverE, out double dsrOverE, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            return FinancialValues.Scalar(
                BondMath.ModifiedDuration(cpn, yld, n, m, rv, aOverE, dscOverE, dsrOverE),
                "bond_duration");
        }

        public static EngineResult<Value> Convexity(IReadOnlyList<Value> args)
        {
            if (!FinancialValues.TryReadScalar(args[0], "bond_convexity", "coupon rate", out double cpn, out var error)
                || !FinancialValues.TryReadScalar(args[1], "bond_convexity", "yield", out double yld, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            if (!TryReadBondTerms(args, 2, "bond_convexity",
                    out int n, out double m, out double rv,
                    out double aOverE, out double dscOverE, out double dsrOverE, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }

            return FinancialValues.Scalar(
                BondMath.Convexity(cpn, yld, n, m, rv, aOverE, dscOverE, dsrOverE),
                "bond_convexity");
        }
    }
}
