/*
 * Time-value-of-money solvers on signed cash flows, built around the equation PV + PMT*G*(1 -
 * (1+i)^-N)/i + FV*(1+i)^-N = 0. Each public function reads its leading scalars by position and
 * then the optional P/Y, C/Y and BGN settings, and converts the annual rate to a per-period rate.
 * It then solves the equation in closed form for N, PV, PMT or FV. I/Y is found numerically by
 * Solve.NewtonWithBisection on Residual and converted back to an annual rate. A per-period rate
 * within 1e-15 of zero switches each closed form to its zero-interest limit.
 */
namespace Meldero.Engine.Leibniz.Financial;

using Meldero.Engine.Connectors;

/// <summary>
/// FIN-02 time value of money (REGISTRY §FIN-02): <c>tvm_n</c>, <c>tvm_iy</c>, <c>tvm_pv</c>, <c>tvm_pmt</c>,
/// <c>tvm_fv</c>, <c>amort</c>. Scalar unless noted. Kernel <c>TVM_PERIODIC_RATE(IY, PY, CY)</c>.
/// </summary>
internal static class Tvm
{
    /// <summary>
    /// Iy passes these to the solver together with a per-period bracket of -0.9999 to 100.
    /// </summary>
    private const double IterTolerance = 1e-9;            // solver constants for tvm_iy
    private const int IterMaxIterations = 1000;
    private const double IterInitialGuess = 0.1;

    // i = (1 + IY/(100*CY))^(CY/PY) - 1, the TVM_PERIODIC_RATE kernel, evaluated through exp/log.
    // Returns false when 1 + IY/(100*CY) is non-positive. The schedule builder reaches it through
    // TryScheduleRate.
    private static bool TryPerPeriodRate(double iy, double py, double cy, out double i)
    {
        // IY 12 with P/Y = C/Y = 12 gives base 1.01 and i = 0.01; IY 12 with C/Y 1 and P/Y 12
        // gives 1.12^(1/12) - 1, about 0.009489.
        double @base = (0.01 * iy) / cy + 1d;
        if (@base <= 0d)
        {
            i = 0d;
            return false;
        }
        double ratio = cy / py;
        i = Math.Exp(ratio * Math.Log(@base)) - 1d;
        return true;
    }

    private static double AnnualRate(double i, double py, double cy)
    {
        // Inverse of TryPerPeriodRate: i 0.01 with P/Y = C/Y = 12 gives 100 * 12 * 0.01 = 12. i
        // must exceed -1 for the log to be defined.
        return 100d * cy * (Math.Exp((py / cy) * Math.Log(i + 1d)) - 1d);
    }

    /// <summary>
    /// Annuity-due factor: 1 + i in BGN mode, 1 otherwise.
    /// </summary>
    private static double GFactor(double i, bool bgn) => 1d + i * (bgn ? 1d : 0d);

    private static bool TryReadSettings(IReadOnlyList<Value> args, int firstOptionalIndex, string function,
        out double py, out double cy, out bool bgn, out EngineError? error)
    {
        // The defaults are P/Y 12 and BGN false. The NaN for C/Y is always replaced, either by a
        // supplied value or by the final P/Y.
        py = 12d; cy = double.NaN; bgn = false; error = null;
        if (args.Count > firstOptionalIndex)
        {
            // Settings are positional, so C/Y can only be given together with P/Y, and BGN only
            // together with both.
            if (!FinancialValues.TryReadScalar(args[firstOptionalIndex], function, "P/Y", out py, out error)) return false;
            if (py <= 0d) { error = FinancialErrors.Domain(function, "P/Y must be positive"); return false; }
        }
        if (args.Count > firstOptionalIndex + 1)
        {
            if (!FinancialValues.TryReadScalar(args[firstOptionalIndex + 1], function, "C/Y", out cy, out error)) return false;
            if (cy <= 0d) { error = FinancialErrors.Domain(function, "C/Y must be positive"); return false; }
        }
        else
        {
            cy = py;
        }
        if (args.Count > firstOptionalIndex + 2)
        {
            if (args[firstOptionalIndex + 2].Kind != ValueKind.Bool)
            { error = FinancialErrors.Domain(function, "BGN must be a Bool"); return false; }
            bgn = args[firstOptionalIndex + 2].AsBool;
        }
        return true;
    }

    // Residual of the annuity equation in the unknown per-period rate, with G = 1 + i*BGN (REGISTRY §FIN-02).
    // The i ~ 0 corner is evaluated by its removable-singularity limit so the solver sees a continuous residual.
    private static double Residual(double i, double n, double pv, double pmt, double fv, bool bgn)
    {
        // As i tends to 0, (1 - (1+i)^-N)/i tends to N and (1+i)^-N tends to 1, which gives this
        // sum; G drops out because it tends to 1.
        if (Math.Abs(i) < 1e-15)
            return pv + pmt * n + fv;
        double g = GFactor(i, bgn);
        double annuityGrowth = Math.Pow(1d + i, -n);
        return pv + pmt * g * ((1d - annuityGrowth) / i) + fv * annuityGrowth;
    }

    public static EngineResult<Value> N(IReadOnlyList<Value> args)
    {
        if (!Read4(args, "tvm_n", "I/Y", "PV", "PMT", "FV", out double iy, out double pv, out double pmt, out double fv, out EngineError? error)
            || !TryReadSettings(args, 4, "tvm_n", out double py, out double cy, out bool bgn, out error))
            return EngineResult<Value>.Fail(error!);
        if (!TryPerPeriodRate(iy, py, cy, out double i))
            return EngineResult<Value>.Fail(FinancialErrors.Domain("tvm_n", "implied per-period rate is <= -100%"));

        // N = log((PMT*g - FV*i) / (PMT*g + PV*i)) / log(1 + i), g = 1 + i*BGN.
        if (Math.Abs(i) < 1e-15)
        {
            if (Math.Abs(pmt) < 1e-300) return EngineResult<Value>.Fail(FinancialErrors.Domain("tvm_n", "N is undefined when i = 0 and PMT = 0"));
            // At i = 0 the equation becomes PV + PMT*N + FV = 0: PV 1000, PMT -100 and FV 0 give N
            // = 10.
            return FinancialValues.Scalar(-(pv + fv) / pmt, "tvm_n");
        }
        double g2 = GFactor(i, bgn);
        double numerator = pmt * g2 - fv * i;
        double denominator = pmt * g2 + pv * i;
        // A zero denominator or a non-positive ratio has no real log. For PV 1000, PMT -100, FV 0
        // and i 0.01 in END mode, the ratio is -100 / -90 and N is about 10.59.
        if (denominator == 0d || numerator / denominator <= 0d)
            return EngineResult<Value>.Fail(FinancialErrors.Domain("tvm_n", "no solution for N with these cash flows (log of a non-positive ratio)"));
        return FinancialValues.Scalar(Math.Log(numerator / denominator) / Math.Log(1d + i), "tvm_n");
    }

    public static EngineResult<Value> Iy(IReadOnlyList<Value> args)
    {
        if (!Read4(args, "tvm_iy", "N", "PV", "PMT", "FV", out double n, out double pv, out double pmt, out double fv, out EngineError? error)
            || !TryReadSettings(args, 4, "tvm_iy", out double py, out double cy, out bool bgn, out error))
            return EngineResult<Value>.Fail(error!);
        if (n <= 0d)
            return EngineResult<Value>.Fail(FinancialErrors.Domain("tvm_iy", "N must be positive"));

        // The residual tolerance scales with the total absolute cash flow, so a large loan is not
        // held to an absolute error of 1e-9.
        double scale = Math.Abs(pv) + Math.Abs(pmt) * n + Math.Abs(fv);
        // The search runs on the per-period rate between -0.9999 and 100, starting at 0.1. A
        // failed search is reported as non-convergence after the iteration limit.
        if (!Solve.NewtonWithBisection(i => Residual(i, n, pv, pmt, fv, bgn), IterInitialGuess, -0.9999, 100d,
                IterTolerance, scale, IterMaxIterations, out double root))
            return EngineResult<Value>.Fail(FinancialErrors.Convergence("tvm_iy", IterMaxIterations));
        // Keeps AnnualRate away from the log of a non-positive number.
        if (root + 1d <= 0d)
            return EngineResult<Value>.Fail(FinancialErrors.Domain("tvm_iy", "solved per-period rate is <= -100%"));
        return FinancialValues.Scalar(AnnualRate(root, py, cy), "tvm_iy");
    }

    public static EngineResult<Value> Pv(IReadOnlyList<Value> args)
    {
        if (!Read4(args, "tvm_pv", "N", "I/Y", "PMT", "FV", out double n, out double iy, out double pmt, out double fv, out EngineError? error)
            || !TryReadSettings(args, 4, "tvm_pv", out double py, out double cy, out bool bgn, out error))
            return EngineResult<Value>.Fail(error!);
        if (!TryPerPeriodRate(iy, py, cy, out double i))
            return EngineResult<Value>.Fail(FinancialErrors.Domain("tvm_pv", "implied per-period rate is <= -100%"));

        if (Math.Abs(i) < 1e-15)
        {
            // Zero-interest limit: -(FV + PMT*N), for BGN as well.
            return FinancialValues.Scalar(-(fv + pmt * n), "tvm_pv");
        }

        // PV = -(PMT*G*(1 - v)/i + FV*v) with v = (1+i)^-N, rearranged around annuity = PMT*G/i.
        double annuityFactor = GFactor(i, bgn);
        double discountFactor = Math.Pow(1d + i, -n);
        double annuity = pmt * annuityFactor / i;
        // N 10, i 0.01, PMT -100 and FV 0 in END mode give annuity -10000, v about 0.905287, and
        // PV about 947.13.
        return FinancialValues.Scalar((annuity - fv) * discountFactor - annuity, "tvm_pv");
    }

    public static EngineResult<Value> Pmt(IReadOnlyList<Value> args)
    {
        if (!Read4(args, "tvm_pmt", "N", "I/Y", "PV", "FV", out double n, out double iy, out double pv, out double fv, out EngineError? error)
            || !TryReadSettings(args, 4, "tvm_pmt", out double py, out double cy, out bool bgn, out error))
            return EngineResult<Value>.Fail(error!);
        if (!TryPerPeriodRate(iy, py, cy, out double i))
            return EngineResult<Value>.Fail(FinancialErrors.Domain("tvm_pmt", "implied per-period rate is <= -100%"));

        if (Math.Abs(i) < 1e-15)
        {
            // Zero-interest limit: -(FV + PV)/N, for BGN as well.
            if (Math.Abs(n) < 1e-300) return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("tvm_pmt: i = 0 and N = 0"));
            return FinancialValues.Scalar(-(pv + fv) / n, "tvm_pmt");
        }
        double g = GFactor(i, bgn);
        double discountFactor = Math.Pow(1d + i, -n);
        double pvifa = (1d - discountFactor) / i;   // TVM_PMT_DEN
        // pvifa is zero when N is zero, and the closed form cannot divide by that.
        if (pvifa == 0d) return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("tvm_pmt: annuity factor = 0"));
        // PV 1000, FV 0, N 10 and i 0.01 in END mode give pvifa about 9.4713 and PMT about
        // -105.58; BGN divides further by 1.01.
        return FinancialValues.Scalar(-(pv + fv * discountFactor) / (g * pvifa), "tvm_pmt");
    }

    public static EngineResult<Value> Fv(IReadOnlyList<Value> args)
    {
        if (!Read4(args, "tvm_fv", "N", "I/Y", "PV", "PMT", out double n, out double iy, out double pv, out double pmt, out EngineError? error)
            || !TryReadSettings(args, 4, "tvm_fv", out double py, out double cy, out bool bgn, out error))
            return EngineResult<Value>.Fail(error!);
        if (!TryPerPeriodRate(iy, py, cy, out double i))
            return EngineResult<Value>.Fail(FinancialErrors.Domain("tvm_fv", "implied per-period rate is <= -100%"));

        if (Math.Abs(i) < 1e-15)
        {
            // Zero-interest limit: -(PV + PMT*N), for BGN as well.
            return FinancialValues.Scalar(-(pv + pmt * n), "tvm_fv");
        }
        double g = GFactor(i, bgn);
        double growth = Math.Pow(1d + i, n);
        double annuity = pmt * g / i;   // TVM_FV_AN = G * PMT / i
        // The residual multiplied by (1+i)^N and solved for FV: PV 1000, PMT 0, N 10 and i 0.01
        // give about -1104.62, opposite in sign to PV.
        return FinancialValues.Scalar(annuity - growth * (pv + annuity), "tvm_fv");
    }

    public static EngineResult<Value> Amort(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadScalar(args[0], "amort", "PV", out double pv, out EngineError? error)
            || !FinancialValues.TryReadScalar(args[1], "amort", "I/Y", out double iy, out error)
            || !FinancialValues.TryReadScalar(args[2], "amort", "PMT", out double pmt, out error)
            || !FinancialValues.TryReadInt(args[3], "amort", "P1", out int p1, out error)
            || !FinancialValues.TryReadInt(args[4], "amort", "P2", out int p2, out error)
            || !TryReadSettings(args, 5, "amort", out double py, out double cy, out bool bgn, out error))
            return EngineResult<Value>.Fail(error!);
        // P2 is capped at 9999, the same bound as AmortizationSchedule.MaxPeriods, and it also
        // sets the size of the balance array.
        if (p1 < 1 || p2 < p1 || p2 > 9999)
            return EngineResult<Value>.Fail(FinancialErrors.Domain("amort", "require 1 <= P1 <= P2 <= 9999"));
        if (!TryPerPeriodRate(iy, py, cy, out double i))
            return EngineResult<Value>.Fail(FinancialErrors.Domain("amort", "implied per-period rate is <= -100%"));

        // The walk always starts at period 1, so periods before P1 are computed only to obtain the
        // starting balance.
        double[] balances = BalanceWalk(pv, pmt, i, p2, bgn);
        // The bag holds the balance after P2, the balance change from before P1 to after P2, and
        // the payments over P1..P2 minus that change. PV 1000, PMT -100, i 0.01 and P1 = P2 = 1
        // give [910, -90, -10].
        double cpayd = balances[p2];
        double cintd = cpayd - balances[p1 - 1];
        double cbaltd = (p2 - p1 + 1) * pmt - cintd;
        EngineResult<Value> first = FinancialValues.Scalar(cpayd, "amort");
        EngineResult<Value> second = FinancialValues.Scalar(cintd, "amort");
        EngineResult<Value> third = FinancialValues.Scalar(cbaltd, "amort");
        if (!first.IsSuccess) return first;
        if (!second.IsSuccess) return second;
        if (!third.IsSuccess) return third;
        return EngineResult<Value>.Ok(FinancialValues.ResultBag([first.Value, second.Value, third.Value]));
    }

    /// <summary>
    /// Per-period interest of the balance walk: the signed loan convention <c>-i * previousBalance</c>,
    /// except that the first period in BGN mode carries no interest.
    /// </summary>
    private static double PeriodInterest(double previousBalance, double i, int period, bool bgn)
    {
        // BGN only affects period 1; from period 2 on, interest accrues on the previous balance
        // exactly as in END mode.
        if (bgn && period == 1)
            return 0d;
        return -i * previousBalance;
    }

    internal static double[] BalanceWalk(double pv, double pmt, double i, int periods, bool bgn)
    {
        // Index 0 holds PV and index k holds the balance after period k, so the array has periods
        // + 1 entries.
        double[] balances = new double[periods + 1];
        balances[0] = pv;
        for (int period = 1; period <= periods; period++)
        {
            double interestExpense = PeriodInterest(balances[period - 1], i, period, bgn);
            // Subtracting the negative interest makes this previous * (1 + i) + PMT outside the
            // first BGN period: 1000 * 1.01 - 100 = 910.
            balances[period] = balances[period - 1] - interestExpense + pmt;
        }
        return balances;
    }

    internal static bool TryScheduleRate(double iy, double py, double cy,
        out double i)
    {
        // An internal pass-through that lets AmortizationSchedule use the same rate conversion as
        // the TVM functions.
        return TryPerPeriodRate(iy, py, cy, out i);
    }

    private static bool Read4(IReadOnlyList<Value> args, string function, string r0, string r1, string r2,
        string r3, out double a0, out double a1, out double a2, out double a3, out EngineError? error)
    {
        // Zeroed up front because short-circuited reads leave the later outputs unassigned on the
        // failing return.
        a0 = a1 = a2 = a3 = 0d;
        return FinancialValues.TryReadScalar(args[0], function, r0, out a0, out error)
            && FinancialValues.TryReadScalar(args[1], function, r1, out a1, out error)
            && FinancialValues.TryReadScalar(args[2], function, r2, out a2, out error)
            && FinancialValues.TryReadScalar(args[3], function, r3, out a3, out error);
    }
}
