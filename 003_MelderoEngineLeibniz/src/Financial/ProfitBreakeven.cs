/*
 * Scalar profit, margin, percent-change and breakeven formulas. Each function reads its operands
 * from args by position as doubles through FinancialValues.TryReadScalar, and returns either a
 * scalar result or the first read or domain error. A denominator that would be exactly zero is
 * refused with a divide-by-zero error before dividing. The percent-change functions also take an
 * optional third argument giving a number of periods, which switches from a simple rate to a
 * compound one.
 */
namespace Meldero.Engine.Leibniz.Financial;

using Meldero.Engine.Connectors;

/// <summary>
/// FIN-04 profit &amp; breakeven (REGISTRY §FIN-04): <c>cst_from_sel_mar</c>, <c>sel_from_cst_mar</c>,
/// <c>mar_from_cst_sel</c>, <c>markup</c>, <c>pct_change</c>, <c>new_from_old_pct</c>,
/// <c>old_from_new_pct</c>, <c>breakeven_q</c>, <c>breakeven_sales</c>, <c>profit</c>. Scalar.
/// </summary>
internal static class ProfitBreakeven
{
    public static EngineResult<Value> CstFromSelMar(IReadOnlyList<Value> args)
    {
        if (!Read2(args, "cst_from_sel_mar", "SEL", "MAR", out double sel, out double mar, out EngineError? error))
            return EngineResult<Value>.Fail(error!);
        if (mar == 100d)
            return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("cst_from_sel_mar: MAR = 100"));
        // Cost from selling price and margin percent: SEL 200 with MAR 25 gives 200 * 0.75 = 150.
        return FinancialValues.Scalar(sel * (1d - mar / 100d), "cst_from_sel_mar");
    }

    public static EngineResult<Value> SelFromCstMar(IReadOnlyList<Value> args)
    {
        if (!Read2(args, "sel_from_cst_mar", "CST", "MAR", out double cst, out double mar, out EngineError? error))
            return EngineResult<Value>.Fail(error!);
        // Only a MAR of exactly 100 is refused; values very close to 100 divide by a tiny number
        // and give a very large price.
        if (mar == 100d)
            return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("sel_from_cst_mar: MAR = 100"));
        // Inverse of cst_from_sel_mar: CST 150 with MAR 25 gives 150 / 0.75 = 200.
        return FinancialValues.Scalar(cst / (1d - mar / 100d), "sel_from_cst_mar");
    }

    public static EngineResult<Value> MarFromCstSel(IReadOnlyList<Value> args)
    {
        if (!Read2(args, "mar_from_cst_sel", "CST", "SEL", out double cst, out double sel, out EngineError? error))
            return EngineResult<Value>.Fail(error!);
        if (sel == 0d)
            return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("mar_from_cst_sel: SEL = 0"));
        // Margin is profit as a percent of the selling price: CST 150 and SEL 200 give 50 / 200 *
        // 100 = 25.
        return FinancialValues.Scalar((sel - cst) / sel * 100d, "mar_from_cst_sel");
    }

    public static EngineResult<Value> Markup(IReadOnlyList<Value> args)
    {
        if (!Read2(args, "markup", "CST", "SEL", out double cst, out double sel, out EngineError? error))
            return EngineResult<Value>.Fail(error!);
        if (cst == 0d)
            return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("markup: CST = 0"));
        // Markup is profit as a percent of cost, so the same CST 150 and SEL 200 give 50 / 150 *
        // 100, about 33.33.
        return FinancialValues.Scalar((sel - cst) / cst * 100d, "markup");
    }

    public static EngineResult<Value> PctChange(IReadOnlyList<Value> args)
    {
        if (!Read2(args, "pct_change", "OLD", "NEW", out double old, out double nw, out EngineError? error))
            return EngineResult<Value>.Fail(error!);
        if (old == 0d)
            return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("pct_change: OLD = 0"));
        double periods = 1d;
        if (args.Count > 2)
        {
            if (!FinancialValues.TryReadScalar(args[2], "pct_change", "periods", out periods, out error))
                return EngineResult<Value>.Fail(error!);
            if (periods <= 0d)
                return EngineResult<Value>.Fail(FinancialErrors.Domain("pct_change", "periods must be positive"));
        }
        double ratio = nw / old;
        // A period count within 1e-15 of 1 takes the simple path, where NEW/OLD of any sign is
        // allowed: OLD 100 and NEW 121 give 21.
        if (Math.Abs(periods - 1d) < 1e-15)
            return FinancialValues.Scalar((ratio - 1d) * 100d, "pct_change");
        // The compound path needs a positive ratio because a fractional power of a negative number
        // is NaN.
        if (ratio <= 0d)
            return EngineResult<Value>.Fail(FinancialErrors.Domain("pct_change", "compound percent change requires NEW/OLD > 0"));
        // Per-period compound rate: OLD 100 and NEW 121 over 2 periods give sqrt(1.21) - 1 = 0.1,
        // so 10.
        return FinancialValues.Scalar((Math.Pow(ratio, 1d / periods) - 1d) * 100d, "pct_change");
    }

    public static EngineResult<Value> NewFromOldPct(IReadOnlyList<Value> args)
    {
        if (!Read2(args, "new_from_old_pct", "OLD", "%CH", out double old, out double pct, out EngineError? error)
            || !TryGrowthFactor(args, "new_from_old_pct", pct, out double factor, out error))
            return EngineResult<Value>.Fail(error!);
        // OLD 100 with %CH 10 over 2 periods gives 100 * 1.1^2 = 121.
        return FinancialValues.Scalar(old * factor, "new_from_old_pct");
    }

    public static EngineResult<Value> OldFromNewPct(IReadOnlyList<Value> args)
    {
        if (!Read2(args, "old_from_new_pct", "NEW", "%CH", out double nw, out double pct, out EngineError? error)
            || !TryGrowthFactor(args, "old_from_new_pct", pct, out double factor, out error))
            return EngineResult<Value>.Fail(error!);
        // A zero factor can only come from the one-period path, where %CH = -100 makes 1 + %CH/100
        // zero; the compound path already refuses non-positive bases.
        if (factor == 0d)
            return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("old_from_new_pct: %CH = -100"));
        return FinancialValues.Scalar(nw / factor, "old_from_new_pct");
    }

    // Growth factor (1 + %CH/100)^n, with n taken from the optional third argument (default 1).
    // Non-positive bases are rejected when n != 1: growth factors <= 0 are not valid
    // percentage-change factors.
    private static bool TryGrowthFactor(IReadOnlyList<Value> args, string fn, double pct, out double factor, out EngineError? error)
    {
        // factor is zeroed up front so it is assigned on each early return.
        factor = 0d;
        double periods = 1d;
        if (args.Count > 2)
        {
            if (!FinancialValues.TryReadScalar(args[2], fn, "periods", out periods, out error))
                return false;
            if (periods <= 0d)
            {
                error = FinancialErrors.Domain(fn, "periods must be positive");
                return false;
            }
        }
        double ratio = 1d + pct / 100d;
        // The 1e-15 tolerance matches pct_change; on this path a zero or negative factor is
        // returned as is, and old_from_new_pct then refuses only zero.
        if (Math.Abs(periods - 1d) < 1e-15)
        {
            factor = ratio;
            error = null;
            return true;
        }
        if (ratio <= 0d)
        {
            error = FinancialErrors.Domain(fn, "compound percent change requires 1 + %CH/100 > 0");
            return false;
        }
        factor = Math.Pow(ratio, periods);
        error = null;
        return true;
    }

    // Q_bep = FC / (P - VC) (REGISTRY §FIN-04).
    public static EngineResult<Value> BreakevenQ(IReadOnlyList<Value> args)
    {
        if (!Read3(args, "breakeven_q", "FC", "VC", "P", out double fc, out double vc, out double p, out EngineError? error))
            return EngineResult<Value>.Fail(error!);
        // When P is below VC the denominator is negative, and the negative result is returned
        // rather than refused.
        double denom = p - vc;
        if (denom == 0d)
            return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("breakeven_q: P - VC = 0"));
        // FC 1000, VC 6 and P 10 give 1000 / 4 = 250 units.
        return FinancialValues.Scalar(fc / denom, "breakeven_q");
    }

    public static EngineResult<Value> BreakevenSales(IReadOnlyList<Value> args)
    {
        if (!Read3(args, "breakeven_sales", "FC", "VC", "P", out double fc, out double vc, out double p, out EngineError? error))
            return EngineResult<Value>.Fail(error!);
        double denom = p - vc;
        if (denom == 0d)
            return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("breakeven_sales: P - VC = 0"));
        // Breakeven revenue is the breakeven quantity times the price: with the numbers above, 250
        // * 10 = 2500.
        return FinancialValues.Scalar(fc / denom * p, "breakeven_sales");
    }

    // PROFIT = (P - VC)*Q - FC (REGISTRY §FIN-04).
    public static EngineResult<Value> Profit(IReadOnlyList<Value> args)
    {
        // Operands are read in the order P, Q, FC, VC, unlike breakeven_q and breakeven_sales,
        // which take FC, VC, P.
        if (!FinancialValues.TryReadScalar(args[0], "profit", "P", out double p, out EngineError? error)
            || !FinancialValues.TryReadScalar(args[1], "profit", "Q", out double q, out error)
            || !FinancialValues.TryReadScalar(args[2], "profit", "FC", out double fc, out error)
            || !FinancialValues.TryReadScalar(args[3], "profit", "VC", out double vc, out error))
            return EngineResult<Value>.Fail(error!);
        // P 10, Q 300, FC 1000 and VC 6 give 4 * 300 - 1000 = 200.
        return FinancialValues.Scalar((p - vc) * q - fc, "profit");
    }

    private static bool Read2(IReadOnlyList<Value> args, string fn, string r0, string r1,
        out double a0, out double a1, out EngineError? error)
    {
        // Both outputs are zeroed first because && skips the second read when the first fails, and
        // out parameters must be assigned on every return. error then holds the first failure.
        a0 = a1 = 0d;
        return FinancialValues.TryReadScalar(args[0], fn, r0, out a0, out error)
            && FinancialValues.TryReadScalar(args[1], fn, r1, out a1, out error);
    }

    private static bool Read3(IReadOnlyList<Value> args, string fn, string r0, string r1, string r2,
        out double a0, out double a1, out double a2, out EngineError? error)
    {
        a0 = a1 = a2 = 0d;
        return FinancialValues.TryReadScalar(args[0], fn, r0, out a0, out error)
            && FinancialValues.TryReadScalar(args[1], fn, r1, out a1, out error)
            && FinancialValues.TryReadScalar(args[2], fn, r2, out a2, out error);
    }
}
