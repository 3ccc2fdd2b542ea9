namespace Meldero.Engine.Leibniz.Financial;

/// <summary>
/// CGI depreciation methods (DEP_SL, DEP_SYD, DEP_DB, DEP_DBX, DEP_SLF, DEP_DBF),
/// mapped onto Leibniz <c>Bag</c> returns (see <c>FinancialValues.ResultBag</c>).
/// Each function returns the depreciation schedule for year <c>YR</c> as a triple
/// <c>[DEP, RBV, RDV]</c>: that year's depreciation amount, the remaining book value
/// <c>CST − cumulative sum of 1..YR</c>, and the remaining depreciable value
/// <c>CST − SAL − cumulative sum from 1..YR</c>, returned as one 3-element Bag
/// rather than through three separate calls.
/// </summary>
/// <remarks>
/// Parameter order <c>(CST, SAL, LIF, YR, [M01|DT1|DB%|M01-for-dbx|DT1-for-dbf])</c>
/// everywhere. The optional-position argument ({M01}/{DT1}/{DB%}) is omitted from
/// the suffix entirely, it is not sent as Empty. <c>DEP_SLF</c> takes a Date
/// (<c>DT1</c>) and derives <c>M01</c> internally; <c>DEP_DBX</c> switches to
/// straight-line once it overtakes the declining-balance figure; <c>DEP_DBF</c>
/// is the CGI Art. 39 A degressive variant (coefficients 1.25/1.75/2.25 by useful
/// life), which requires <c>LIF >= 3</c> (CGI Art. 39 A) and takes a Date because it
/// needs the month too. <c>DEP</c>'s first argument is <c>CST</c> (the depreciable
/// asset's cost), not <c>DEP</c>, and its first output is that year's depreciation
/// amount, not the cost.
/// </remarks>
internal static class Depreciation
{
    /// <summary>
    /// DEP_SL (straight-line depreciation): an equal annuity every year, with a
    /// partial first year of <c>annuity * FSTYR</c>, taken from <c>M01</c>.
    /// </summary>
    public static EngineResult<Value> Sl(IReadOnlyList<Value> args)
    {
        // CST, SAL, LIF and YR sit at positions 0-3 for every method, and ReadCommon already
        // rejects LIF <= 0 and YR < 1. That is why every later division by lif is guarded.
        if (!ReadCommon(args, "dep_sl", out var cst, out var sal, out var lif, out var yr, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // M01 defaults to 1.0 when the optional argument is omitted, so Fstyr gives (13 - 1) / 12
        // = 1 and year 1 is a full annuity.
        double m01 = 1.0;
        if (args.Count > 4 && !FinancialValues.TryReadScalar(args[4], "dep_sl", "M01", out m01, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Years up to floor(LIF) + 2 are accepted. Years past the life still return a row, but
        // clamping at RDV makes their depreciation zero.
        if (!ValidateLifeYear("dep_sl", lif, yr, (int)Math.Floor(lif) + 2, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        var fstyr = Fstyr(m01);
        var baseDep = cst - sal;
        // Example: CST 1000, SAL 100, LIF 5 gives an annuity of 180. With M01 = 7, year 1 is 180 *
        // 6/12 = 90.
        var fullAnnuity = baseDep / lif;

        return RunSchedule("dep_sl", cst, sal, lif, yr, (year, _, rdvPrev, _) =>
        {
            var dep = year == 1 ? fullAnnuity * fstyr : fullAnnuity;
            // Clamping at the previous RDV keeps cumulative depreciation from ever taking book
            // value below salvage.
            return dep > rdvPrev ? rdvPrev : dep;
        });
    }

    /// <summary>
    /// DEP_SYD (sum-of-the-years'-digits depreciation): a year's depreciation is
    /// <c>(LIF + 2 - YR - FSTYR) * (CST - SAL) / (LIF * (LIF + 1) / 2)</c>, clamped at
    /// zero for years past the asset's life, taken from <c>M01</c>.
    /// </summary>
    public static EngineResult<Value> Syd(IReadOnlyList<Value> args)
    {
        if (!ReadCommon(args, "dep_syd", out var cst, out var sal, out var lif, out var yr, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        double m01 = 1.0;
        if (args.Count > 4 && !FinancialValues.TryReadScalar(args[4], "dep_syd", "M01", out m01, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (!ValidateLifeYear("dep_syd", lif, yr, (int)Math.Floor(lif) + 2, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        var fstyr = Fstyr(m01);
        var baseAmt = cst - sal;
        var sydDenominator = lif * (lif + 1.0) / 2.0;

        return RunSchedule("dep_syd", cst, sal, lif, yr, (year, _, rdvPrev, _) =>
        {
            // Example: LIF 4, base 1000, M01 1 gives FSTYR 1 and a denominator of 10. Year 1 is
            // (4+2-1-1) * 1000 / 10 = 400, then 300, 200, 100. From year 5 the weight is <= 0.
            var dep = (lif + 2.0 - year - fstyr) * baseAmt / sydDenominator;
            // Past the life the weight (LIF + 2 - year - FSTYR) goes negative. Clamping here gives
            // zero rather than an amount that would raise book value.
            if (dep < 0)
            {
                dep = 0;
            }
            return dep > rdvPrev ? rdvPrev : dep;
        });
    }

    /// <summary>
    /// DEP_DB (declining-balance depreciation): year 1 is
    /// <c>pct * CST / (LIF * 100) * FSTYR</c>, every later year is
    /// <c>RBV_prev * pct / (100 * LIF)</c>; <c>DB%</c> is a percentage (e.g., 30 for 30%),
    /// taken from <c>DB%</c> and <c>M01</c>. Every year is clamped at the remaining
    /// depreciable value.
    /// </summary>
    public static EngineResult<Value> Db(IReadOnlyList<Value> args)
    {
        // DB% at args[4] is required, so M01 moves to args[5] for this method and for DEP_DBX.
        if (!ReadCommon(args, "dep_db", out var cst, out var sal, out var lif, out var yr, out var error)
            || !FinancialValues.TryReadScalar(args[4], "dep_db", "DB%", out var dbpct, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        double m01 = 1.0;
        if (args.Count > 5 && !FinancialValues.TryReadScalar(args[5], "dep_db", "M01", out m01, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (!ValidateLifeYear("dep_db", lif, yr, (int)Math.Floor(lif) + 2, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        var fstyr = Fstyr(m01);
        // DB% is a whole-number percentage divided across the life. For example, DB% 200 with LIF
        // 5 gives a rate of 0.4.
        var rate = dbpct / (100.0 * lif);

        return RunSchedule("dep_db", cst, sal, lif, yr, (year, rbvPrev, rdvPrev, _) =>
        {
            double dep;
            if (year == 1)
            {
                var firstDep = cst * dbpct / (lif * 100.0);
                // If the full first-year figure exceeds RDV, prorating is applied to RDV itself,
                // so a partial first year still stays below salvage.
                dep = firstDep > rdvPrev ? rdvPrev * fstyr : firstDep * fstyr;
            }
            else
            {
                // Later years use the previous RBV, which includes salvage, not RDV. The final
                // clamp is what stops the balance at salvage.
                dep = rbvPrev * rate;
            }
            return dep > rdvPrev ? rdvPrev : dep;
        });
    }

    /// <summary>
    /// DEP_DBX: declining-balance depreciation until the straight-line equivalent
    /// <c>RDV / (ceiling(LIF) - YR + 1)</c> overtakes the declining-balance figure; the
    /// function then switches permanently to straight-line for the rest of the schedule.
    /// </summary>
    public static EngineResult<Value> Dbx(IReadOnlyList<Value> args)
    {
        if (!ReadCommon(args, "dep_dbx", out var cst, out var sal, out var lif, out var yr, out var error)
            || !FinancialValues.TryReadScalar(args[4], "dep_dbx", "DB%", out var dbpct, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        double m01 = 1.0;
        if (args.Count > 5 && !FinancialValues.TryReadScalar(args[5], "dep_dbx", "M01", out m01, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (!ValidateLifeYear("dep_dbx", lif, yr, (int)Math.Floor(lif) + 2, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        var fstyr = Fstyr(m01);
        var rate = dbpct / (100.0 * lif);
        var totalYears = (int)Math.Ceiling(lif);
        // This flag is captured by the lambda. RunSchedule calls it once per year in ascending
        // order, so once straight-line wins it stays in force for the rest of the loop.
        var switched = false;

        return RunSchedule("dep_dbx", cst, sal, lif, yr, (year, rbvPrev, rdvPrev, _) =>
        {
            double dep;
            if (year == 1)
            {
                var firstDep = cst * dbpct / (lif * 100.0);
                dep = firstDep > rdvPrev ? rdvPrev * fstyr : firstDep * fstyr;
            }
            else
            {
                // Remaining years are counted from ceiling(LIF) and floored at 1, so years past
                // the life divide by 1 and take the whole remaining RDV.
                var remainingYears = Math.Max(totalYears - year + 1, 1);
                var declining = rbvPrev * rate;
                var straightLine = rdvPrev / remainingYears;
                // With LIF 5, DB% 200 and RDV 300 in year 4, straight-line is 300/2 = 150. If
                // declining is 120, the switch happens here and holds from then on.
                if (switched || straightLine >= declining)
                {
                    switched = true;
                    dep = straightLine;
                }
                else
                {
                    dep = declining;
                }
            }
            return dep > rdvPrev ? rdvPrev : dep;
        });
    }

    /// <summary>
    /// DEP_SLF: DEP_SL with <c>DT1</c>'s day-of-month deriving the first-year factor,
    /// <c>M01 = DT1.Month + (DT1.Day - 1) / DaysInMonth(DT1.Year, DT1.Month)</c>.
    /// A Date cannot be passed to DEP_SL's <c>M01</c> position without first being
    /// converted to a number, which is exactly what this function owns.
    /// </summary>
    public static EngineResult<Value> Slf(IReadOnlyList<Value> args)
    {
        if (!ReadCommon(args, "dep_slf", out var cst, out var sal, out var lif, out var yr, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // DT1 must be a Date value; a plain number is rejected instead of being read as M01.
        if (args[4].Kind != ValueKind.Date)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("dep_slf", "DT1 must be a Date"));
        }

        var date = args[4].AsDate;
        var daysInMonth = DateTime.DaysInMonth(date.Year, date.Month);
        // Example: 16 March in a 31-day month gives M01 = 3 + 15/31 ≈ 3.484, so FSTYR ≈ (13 -
        // 3.484) / 12 ≈ 0.793.
        var m01 = date.Month + (date.Day - 1.0) / daysInMonth;
        var fstyr = Fstyr(m01);

        if (!ValidateLifeYear("dep_slf", lif, yr, (int)Math.Floor(lif) + 2, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        var baseDep = cst - sal;
        var fullAnnuity = baseDep / lif;

        return RunSchedule("dep_slf", cst, sal, lif, yr, (year, _, rdvPrev, _) =>
        {
            var dep = year == 1 ? fullAnnuity * fstyr : fullAnnuity;
            return dep > rdvPrev ? rdvPrev : dep;
        });
    }

    /// <summary>
    /// DEP_DBF (CGI Art. 39 A degressive): a fixed coefficient
    /// <c>CGI_39A(LNR{LIF})</c> (rounded to nearest whole year), 1.25 for 3-4 years,
    /// 1.75 for 5-6 years, 2.25 for 7+ years, applied to the remaining declining balance
    /// <c>TD = coefficient / LIF</c>. The first year pro-rates the coefficient by
    /// <c>(13 - M01) / 12</c>, taken from <c>DT1.Month</c>. Switches to straight-line
    /// (<c>RBV / (ceiling(LIF) - YR + 1)</c>) once that overtakes the declining-balance
    /// figure. Requires <c>LIF >= 3</c>; below that the coefficient's own definition
    /// (CGI Art. 39 A) is undefined and this function returns a domain error rather than
    /// fabricating one.
    /// </summary>
    public static EngineResult<Value> Dbf(IReadOnlyList<Value> args)
    {
        if (!ReadCommon(args, "dep_dbf", out var cst, out var sal, out var lif, out var yr, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (args[4].Kind != ValueKind.Date)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("dep_dbf", "DT1 must be a Date"));
        }

        // This is checked before the schedule length and coefficient are computed, so
        // DbfCoefficient only ever sees LIF >= 3.
        if (lif < 3.0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("dep_dbf",
                "LIF < 3: CGI Art. 39 A degressive coefficient is undefined below 3 years"));
        }

        // DEP_DBF caps YR at ceiling(LIF), which is shorter than the floor(LIF) + 2 limit the
        // other methods use.
        var totalYears = (int)Math.Ceiling(lif);
        if (!ValidateLifeYear("dep_dbf", lif, yr, totalYears, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        var coefficient = DbfCoefficient(lif);
        // Example: LIF 5 gives a coefficient of 1.75, so tD = 0.35. A July DT1 prorates year 1 by
        // (13 - 7) / 12 = 0.5.
        var tD = coefficient / lif;
        var date = args[4].AsDate;
        var firstYearFactor = (13.0 - date.Month) / 12.0;
        var switched = false;

        return RunSchedule("dep_dbf", cst, sal, lif, yr, (year, rbvPrev, _, remainingLife) =>
        {
            var remainingYears = Math.Max(totalYears - year + 1, 1);
            var declining = rbvPrev * tD;
            // Straight-line here spreads RBV, not RDV. With SAL 0 the two are equal.
            var straightLine = rbvPrev / remainingYears;

            double dep;
            if (year == 1)
            {
                dep = cst * tD * firstYearFactor;
            }
            else if (switched || straightLine >= declining)
            {
                switched = true;
                dep = straightLine;
            }
            else
            {
                dep = declining;
            }

            // Clamping at RBV, not RDV, lets this method depreciate all the way to zero regardless
            // of SAL.
            return dep > rbvPrev ? rbvPrev : dep;
        });
    }

    /// <summary>
    /// M01 is a month number from 1 to 12, possibly fractional. M01 = 1 gives 1.0, and M01 = 12
    /// gives 1/12.
    /// </summary>
    private static double Fstyr(double m01) => (13.0 - m01) / 12.0;

    /// <summary>
    /// CGI Art. 39 A degressive coefficient: 1.25 for 3-4 years (rounded to the nearest
    /// whole year), 1.75 for 5-6 years, 2.25 for 7 years and above.
    /// </summary>
    private static double DbfCoefficient(double lif)
    {
        // Math.Round uses banker's rounding by default, so LIF 4.5 rounds to 4 (coefficient 1.25)
        // and LIF 6.5 rounds to 6 (coefficient 1.75).
        var year = (int)Math.Round(lif);
        if (year <= 4)
        {
            return 1.25;
        }
        if (year <= 6)
        {
            return 1.75;
        }
        return 2.25;
    }

    /// <summary>
    /// Drives a per-year depreciation computation: threads a running total / RBV / RDV through
    /// years 1..<paramref name="yr"/>, where each year's depreciation is the
    /// <paramref name="depForYear"/> function of (year, previous RBV, previous RDV, remaining
    /// life). Negative depreciation amounts are clamped at zero.
    /// </summary>
    private static EngineResult<Value> RunSchedule(
        string fn,
        double cst,
        double sal,
        double lif,
        int yr,
        Func<int, double, double, double, double> depForYear)
    {
        double totalDep = 0;
        double rbv = cst;
        double rdv = cst - sal;

        // One year past the longest schedule any method allows, so the remaining-life
        // divisor stays >= 1 for every reachable year.
        var maxYr = (int)Math.Ceiling(lif) + 2;

        double dep = 0;
        // Only the year-YR depreciation is kept. RBV and RDV are what remain after the full years
        // 1..YR have been summed.
        for (var year = 1; year <= yr; year++)
        {
            var rbvPrev = rbv;
            var rdvPrev = rdv;
            // remainingLife counts down from ceiling(LIF) + 2 and is floored at 1. DEP_DBF takes
            // it but calculates its own remaining years.
            var remainingLife = Math.Max(maxYr - year + 1, 1);

            dep = depForYear(year, rbvPrev, rdvPrev, remainingLife);
            if (dep < 0)
            {
                dep = 0;
            }

            totalDep += dep;
            // RBV is recomputed from the running total rather than decremented, so RDV always
            // equals RBV - SAL.
            rbv = cst - totalDep;
            rdv = rbv - sal;
        }

        // All three scalars are built before any is checked. The first failure, in order DEP, RBV,
        // RDV, becomes the result.
        var depV = FinancialValues.Scalar(dep, fn);
        var rbvV = FinancialValues.Scalar(rbv, fn);
        var rdvV = FinancialValues.Scalar(rdv, fn);
        if (!depV.IsSuccess)
        {
            return depV;
        }
        if (!rbvV.IsSuccess)
        {
            return rbvV;
        }
        if (!rdvV.IsSuccess)
        {
            return rdvV;
        }

        return EngineResult<Value>.Ok(FinancialValues.ResultBag([depV.Value, rbvV.Value, rdvV.Value]));
    }

    private static bool ReadCommon(
        IReadOnlyList<Value> args,
        string fn,
        out double cst,
        out double sal,
        out double lif,
        out int yr,
        out EngineError? error)
    {
        // The out parameters are assigned up front because the short-circuit chain can return
        // before later reads assign them.
        cst = sal = lif = 0;
        yr = 0;
        if (!FinancialValues.TryReadScalar(args[0], fn, "CST", out cst, out error)
            || !FinancialValues.TryReadScalar(args[1], fn, "SAL", out sal, out error)
            || !FinancialValues.TryReadScalar(args[2], fn, "LIF", out lif, out error)
            || !FinancialValues.TryReadInt(args[3], fn, "YR", out yr, out error))
        {
            return false;
        }

        if (lif <= 0)
        {
            error = FinancialErrors.Domain(fn, "LIF must be positive");
            return false;
        }
        if (yr < 1)
        {
            error = FinancialErrors.Domain(fn, "YR must be >= 1");
            return false;
        }

        return true;
    }

    // Asking for a year past the method's schedule length is a domain error, rejected
    // before any row is produced.
    private static bool ValidateLifeYear(string fn, double lif, int yr, int maxYr, out EngineError? error)
    {
        // YR >= 1 was already enforced in ReadCommon, so only the upper bound is checked here.
        if (yr > maxYr)
        {
            error = FinancialErrors.Domain(fn,
                $"YR {yr} exceeds the schedule length ({maxYr})");
            return false;
        }

        error = null;
        return true;
    }
}
