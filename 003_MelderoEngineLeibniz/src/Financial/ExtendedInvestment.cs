/*
 * Computes finance functions over positional engine arguments: a DCF valuation, Black-Scholes
 * prices and Greeks, return ratios, WACC, EAA, profitability index, XNPV and XIRR. Each public
 * function reads and validates its inputs through FinancialValues helpers, stops at the first
 * failing read, computes with plain doubles, and wraps the number with FinancialValues.Scalar. The
 * Black-Scholes functions share one reader that also derives d1 and d2. XNPV and XIRR share a
 * dated-flow reader and the XnpvAt evaluator, which XIRR hands to the root solver as its
 * objective. The class holds no state, so calls can come in any order.
 */
using MathNet.Numerics.Distributions;

namespace Meldero.Engine.Leibniz.Financial;

/// <summary>
/// Enterprise valuation, option pricing, and risk-adjusted performance measures.
/// Normal CDF comes from MathNet.Numerics.Distributions.Normal, never
/// hand-rolled.
/// </summary>
internal static class ExtendedInvestment
{
    /// <summary>
    /// Standard normal (mean 0, sd 1) cumulative probability, used for N(d1) and N(d2) and their
    /// mirrored forms N(-d1) and N(-d2).
    /// </summary>
    private static double NormCdf(double x) => Normal.CDF(0.0, 1.0, x);

    /// <summary>
    /// Standard normal density, which the gamma, theta and vega formulas need.
    /// </summary>
    private static double NormPdf(double x) => Normal.PDF(0.0, 1.0, x);

    /// <summary>
    /// DCF (discounted cash flow) enterprise valuation: <c>Σ CF[t] / (1+r)^t</c>
    /// plus a Gordon-growth terminal value past the explicit horizon.
    /// </summary>
    public static EngineResult<Value> Dcf(IReadOnlyList<Value> args)
    {
        // The reads short-circuit, so error holds the message from whichever read failed first.
        if (!FinancialValues.TryReadBag(args[0], "dcf", out var cashFlows, out var error)
            || !FinancialValues.TryReadScalar(args[1], "dcf", "discount rate", out var r, out error)
            || !FinancialValues.TryReadScalar(args[2], "dcf", "growth rate", out var g, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (cashFlows.Length == 0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("dcf", "cash-flow Bag is empty"));
        }

        // Without a fourth argument the horizon covers every cash flow.
        var horizon = cashFlows.Length;
        if (args.Count > 3)
        {
            if (!FinancialValues.TryReadInt(args[3], "dcf", "horizon", out horizon, out error))
            {
                return EngineResult<Value>.Fail(error!);
            }
            // Flows after the horizon are ignored. The flow at the horizon seeds the terminal
            // value.
            if (horizon < 1 || horizon > cashFlows.Length)
            {
                return EngineResult<Value>.Fail(FinancialErrors.Domain("dcf", "horizon must be in 1..cash-flow count"));
            }
        }

        // An exact comparison. Rates that differ only slightly still pass and give a very large
        // terminal value through the 1/(r - g) factor.
        if (r == g)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("dcf",
                "r = g: Gordon-growth terminal value is undefined"));
        }
        // A rate at or below -100% makes the discount base 1 + r zero or negative, so the discount
        // factors would be infinite or alternate in sign.
        if (1.0 + r <= 0.0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("dcf", "discount rate must be > -100%"));
        }

        var explicitPv = 0.0;
        // The periods run from 1 to horizon, so the first cash flow is discounted one full period.
        for (var i = 1; i <= horizon; i++)
        {
            explicitPv += cashFlows[i - 1] / Math.Pow(1.0 + r, i);
        }

        // The terminal value is taken at the horizon from the next period's flow, CF[h]·(1 + g),
        // and is then discounted h periods. For example, flows [100, 100] with r = 0.1 and g =
        // 0.02 give an explicit PV of 90.91 + 82.64 = 173.55 and a terminal value of 102 / 0.08 =
        // 1275. Discounting that by 1.21 gives 1053.72, for a total of about 1227.27.
        var terminalValue = cashFlows[horizon - 1] * (1.0 + g) / (r - g);
        var dcfValue = explicitPv + terminalValue / Math.Pow(1.0 + r, horizon);
        return FinancialValues.Scalar(dcfValue, "dcf");
    }

    // Shared input reader for the Black-Scholes call/put/delta/gamma/theta/vega
    // family, S > 0, K > 0, sigma > 0, T > 0.
    private static bool TryBlackScholesArgs(
        IReadOnlyList<Value> args,
        string fn,
        out double s,
        out double k,
        out double r,
        out double sigma,
        out double t,
        out double d1,
        out double d2,
        out EngineError? error)
    {
        // Out parameters must be assigned on every path, and the short-circuiting reads can return
        // before the later ones run, so all outputs are zeroed first.
        d1 = d2 = 0;
        s = k = r = sigma = t = 0;
        if (!FinancialValues.TryReadScalar(args[0], fn, "spot", out s, out error)
            || !FinancialValues.TryReadScalar(args[1], fn, "strike", out k, out error)
            || !FinancialValues.TryReadScalar(args[2], fn, "risk-free rate", out r, out error)
            || !FinancialValues.TryReadScalar(args[3], fn, "volatility", out sigma, out error)
            || !FinancialValues.TryReadScalar(args[4], fn, "time to expiry", out t, out error))
        {
            return false;
        }

        // Checked before any math, because log(S/K), sqrt(T) and the division by sigma·sqrt(T) are
        // undefined or infinite otherwise. The rate r may be negative.
        if (t <= 0 || s <= 0 || k <= 0 || sigma <= 0)
        {
            error = FinancialErrors.Domain(fn, "require T > 0, S > 0, K > 0, sigma > 0");
            return false;
        }

        var sqrtT = Math.Sqrt(t);
        // For S = K = 100, r = 0.05, sigma = 0.2 and T = 1: log(1) = 0, (0.05 + 0.02)·1 = 0.07,
        // and 0.07 / 0.2 gives d1 = 0.35, then d2 = 0.35 - 0.2 = 0.15.
        d1 = (Math.Log(s / k) + (r + (sigma * sigma) / 2.0) * t) / (sigma * sqrtT);
        d2 = d1 - sigma * sqrtT;
        error = null;
        return true;
    }

    public static EngineResult<Value> BsCall(IReadOnlyList<Value> args)
    {
        if (!TryBlackScholesArgs(args, "bs_call", out var s, out var k, out var r, out _, out var t, out var d1, out var d2, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // With the d1 = 0.35 and d2 = 0.15 example, this is 100·0.6368 - 100·0.9512·0.5596, about
        // 10.45.
        var call = s * NormCdf(d1) - k * Math.Exp(-r * t) * NormCdf(d2);
        return FinancialValues.Scalar(call, "bs_call");
    }

    public static EngineResult<Value> BsPut(IReadOnlyList<Value> args)
    {
        if (!TryBlackScholesArgs(args, "bs_put", out var s, out var k, out var r, out _, out var t, out var d1, out var d2, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Uses the symmetry N(-x) = 1 - N(x), so the put is the call formula mirrored, and
        // put-call parity holds between the two functions.
        var put = k * Math.Exp(-r * t) * NormCdf(-d2) - s * NormCdf(-d1);
        return FinancialValues.Scalar(put, "bs_put");
    }

    public static EngineResult<Value> BsDeltaCall(IReadOnlyList<Value> args)
    {
        if (!TryBlackScholesArgs(args, "bs_delta_call", out _, out _, out _, out _, out _, out var d1, out _, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        return FinancialValues.Scalar(NormCdf(d1), "bs_delta_call");
    }

    public static EngineResult<Value> BsDeltaPut(IReadOnlyList<Value> args)
    {
        if (!TryBlackScholesArgs(args, "bs_delta_put", out _, out _, out _, out _, out _, out var d1, out _, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Put delta is call delta minus one, so it always lies in (-1, 0).
        return FinancialValues.Scalar(NormCdf(d1) - 1.0, "bs_delta_put");
    }

    public static EngineResult<Value> BsGamma(IReadOnlyList<Value> args)
    {
        if (!TryBlackScholesArgs(args, "bs_gamma", out var s, out _, out _, out var sigma, out var t, out var d1, out _, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Gamma is the same for calls and puts, so a single function serves both.
        return FinancialValues.Scalar(NormPdf(d1) / (s * sigma * Math.Sqrt(t)), "bs_gamma");
    }

    public static EngineResult<Value> BsThetaCall(IReadOnlyList<Value> args)
    {
        if (!TryBlackScholesArgs(args, "bs_theta_call", out var s, out var k, out var r, out var sigma, out var t, out var d1, out var d2, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // The first term is the time decay of volatility value, shared with the put. The second is
        // the carry on the discounted strike weighted by N(d2). The result is per year of T.
        var theta = -(s * NormPdf(d1) * sigma) / (2.0 * Math.Sqrt(t)) - r * k * Math.Exp(-r * t) * NormCdf(d2);
        return FinancialValues.Scalar(theta, "bs_theta_call");
    }

    public static EngineResult<Value> BsThetaPut(IReadOnlyList<Value> args)
    {
        if (!TryBlackScholesArgs(args, "bs_theta_put", out var s, out var k, out var r, out var sigma, out var t, out var d1, out var d2, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Differs from the call only in the carry term, which here is added and weighted by
        // N(-d2).
        var theta = -(s * NormPdf(d1) * sigma) / (2.0 * Math.Sqrt(t)) + r * k * Math.Exp(-r * t) * NormCdf(-d2);
        return FinancialValues.Scalar(theta, "bs_theta_put");
    }

    public static EngineResult<Value> BsVega(IReadOnlyList<Value> args)
    {
        if (!TryBlackScholesArgs(args, "bs_vega", out var s, out _, out _, out _, out var t, out var d1, out _, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Vega per unit of sigma (1.00 = 100 percentage points), and the same for calls and puts.
        return FinancialValues.Scalar(s * NormPdf(d1) * Math.Sqrt(t), "bs_vega");
    }

    public static EngineResult<Value> BsRhoCall(IReadOnlyList<Value> args)
    {
        if (!TryBlackScholesArgs(args, "bs_rho_call", out _, out var k, out var r, out _, out var t, out _, out var d2, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Sensitivity per unit change of r. The put version mirrors this with a negative sign and
        // N(-d2).
        return FinancialValues.Scalar(k * t * Math.Exp(-r * t) * NormCdf(d2), "bs_rho_call");
    }

    public static EngineResult<Value> BsRhoPut(IReadOnlyList<Value> args)
    {
        if (!TryBlackScholesArgs(args, "bs_rho_put", out _, out var k, out var r, out _, out var t, out _, out var d2, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        return FinancialValues.Scalar(-k * t * Math.Exp(-r * t) * NormCdf(-d2), "bs_rho_put");
    }

    /// <summary>Sharpe ratio: <c>(return - risk-free) / stddev</c>.</summary>
    public static EngineResult<Value> Sharpe(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadScalar(args[0], "sharpe", "return", out var ret, out var error)
            || !FinancialValues.TryReadScalar(args[1], "sharpe", "risk-free rate", out var rf, out error)
            || !FinancialValues.TryReadScalar(args[2], "sharpe", "stddev", out var stddev, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Only an exact zero is rejected, and the sign of stddev is not checked.
        if (stddev == 0.0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("sharpe: stddev = 0"));
        }

        return FinancialValues.Scalar((ret - rf) / stddev, "sharpe");
    }

    /// <summary>Sortino ratio: <c>(return - risk-free) / downside deviation</c>.</summary>
    public static EngineResult<Value> Sortino(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadScalar(args[0], "sortino", "return", out var ret, out var error)
            || !FinancialValues.TryReadScalar(args[1], "sortino", "risk-free rate", out var rf, out error)
            || !FinancialValues.TryReadScalar(args[2], "sortino", "downside deviation", out var downsideDev, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Like Sharpe, only an exact zero is caught before dividing.
        if (downsideDev == 0.0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("sortino: downside_dev = 0"));
        }

        return FinancialValues.Scalar((ret - rf) / downsideDev, "sortino");
    }

    /// <summary>
    /// WACC, weighted average cost of capital
    /// (<c>E/V * Ke + D/V * Kd * (1 - tau)</c>).
    /// </summary>
    public static EngineResult<Value> Wacc(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadScalar(args[0], "wacc", "equity", out var e, out var error)
            || !FinancialValues.TryReadScalar(args[1], "wacc", "debt", out var d, out error)
            || !FinancialValues.TryReadScalar(args[2], "wacc", "total", out var v, out error)
            || !FinancialValues.TryReadScalar(args[3], "wacc", "ke", out var ke, out error)
            || !FinancialValues.TryReadScalar(args[4], "wacc", "kd", out var kd, out error)
            || !FinancialValues.TryReadScalar(args[5], "wacc", "tax", out var tau, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Each weight divides by the supplied total, not by e + d. For e = 60, d = 40, v = 100, ke
        // = 0.1, kd = 0.05 and tau = 0.25, the result is 0.06 + 0.4·0.05·0.75 = 0.075.
        if (v == 0.0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("wacc: total = 0"));
        }

        return FinancialValues.Scalar(e / v * ke + d / v * kd * (1.0 - tau), "wacc");
    }

    /// <summary>EAA, equivalent annual annuity: <c>NPV * i / (1 - (1+i)^-n)</c>.</summary>
    public static EngineResult<Value> Eaa(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadScalar(args[0], "eaa", "NPV", out var npv, out var error)
            || !FinancialValues.TryReadScalar(args[1], "eaa", "i", out var i, out error)
            || !FinancialValues.TryReadScalar(args[2], "eaa", "n", out var n, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // n is read as a double, so fractional periods pass as long as they are positive.
        if (n <= 0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("eaa", "n must be positive"));
        }

        // As i -> 0 the annuity factor tends to n, so EAA tends to NPV / n.
        if (Math.Abs(i) < 1e-15)
        {
            return FinancialValues.Scalar(npv / n, "eaa");
        }

        // For NPV = 1000, i = 0.1 and n = 3: 1 - 1.1^-3 = 0.248685, so EAA = 100 / 0.248685, about
        // 402.11.
        var denominator = 1.0 - Math.Pow(1.0 + i, -n);
        // Guards the case where rounding leaves (1+i)^-n exactly equal to 1 even though i passed
        // the near-zero check.
        if (denominator == 0.0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("eaa: annuity factor = 0"));
        }

        return FinancialValues.Scalar(npv * i / denominator, "eaa");
    }

    /// <summary>Profitability index: <c>(NPV + initial) / initial</c>.</summary>
    public static EngineResult<Value> ProfitabilityIndex(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadScalar(args[0], "profitability_index", "NPV", out var npv, out var error)
            || !FinancialValues.TryReadScalar(args[1], "profitability_index", "initial", out var initial, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (initial == 0.0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.DivideByZero("profitability_index: initial = 0"));
        }

        // For NPV = 50 and initial = 200, the index is 250 / 200 = 1.25.
        return FinancialValues.Scalar((npv + initial) / initial, "profitability_index");
    }

    // Shared input reader for Xirr/Xnpv, a Bag of amounts plus a parallel
    // Bag of Dates, anchored to the first date.
    private static bool TryReadDatedFlows(
        Value valuesArg,
        Value datesArg,
        string function,
        out double[] values,
        out double[] yearFractions,
        out EngineError? error)
    {
        values = Array.Empty<double>();
        yearFractions = Array.Empty<double>();
        if (!FinancialValues.TryReadBag(valuesArg, function, out values, out error))
        {
            return false;
        }

        // The dates argument is checked for its kind here, while the amounts go through
        // TryReadBag.
        if (datesArg.Kind != ValueKind.Bag)
        {
            error = FinancialErrors.Domain(function, "dates must be a Bag of Date values");
            return false;
        }

        var dateValues = datesArg.AsBag;
        if (values.Length == 0 || dateValues.Count == 0)
        {
            error = FinancialErrors.Domain(function, "values and dates must be non-empty");
            return false;
        }

        if (values.Length != dateValues.Count)
        {
            error = FinancialErrors.Dimension(
                $"{function}: values ({values.Length}) and dates ({dateValues.Count}) must have equal length");
            return false;
        }

        // On a bad date the method returns false with the error from TryReadDate. values is reset
        // so the caller gets no partial amounts.
        var dateNumbers = new int[dateValues.Count];
        for (var i = 0; i < dateValues.Count; i++)
        {
            if (!FinancialValues.TryReadDate(dateValues[i], function, $"date {i + 1}", out var d, out error))
            {
                values = Array.Empty<double>();
                return false;
            }
            dateNumbers[i] = d.DayNumber;
        }

        // Everything is measured from the first listed date rather than the earliest one. A date
        // before it gets a negative year fraction, and order is not enforced.
        var anchor = dateNumbers[0];
        yearFractions = new double[dateNumbers.Length];
        for (var i = 0; i < dateNumbers.Length; i++)
        {
            // Fixed 365-day years, so flows 730 days apart are exactly 2.0 years apart, even
            // across leap days.
            yearFractions[i] = (dateNumbers[i] - anchor) / 365.0;
        }

        error = null;
        return true;
    }

    private static double XnpvAt(double rate, double[] values, double[] yearFractions)
    {
        // The caller must keep rate above -1. Otherwise the base is zero or negative and
        // fractional exponents give NaN or infinity.
        var baseRate = 1.0 + rate;
        var sum = 0.0;
        for (var i = 0; i < values.Length; i++)
        {
            sum += values[i] / Math.Pow(baseRate, yearFractions[i]);
        }

        return sum;
    }

    /// <summary>XNPV, date-weighted NPV: <c>Σ CF[i] / (1+r)^((date[i]-date[0]) / 365)</c>.</summary>
    public static EngineResult<Value> Xnpv(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadScalar(args[0], "xnpv", "rate", out var rate, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }
        if (!TryReadDatedFlows(args[1], args[2], "xnpv", out var values, out var yearFractions, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Checked after reading the flows, so input-shape errors are reported before a bad rate.
        if (1.0 + rate <= 0.0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("xnpv", "rate must be greater than -100%"));
        }

        return FinancialValues.Scalar(XnpvAt(rate, values, yearFractions), "xnpv");
    }

    private const double XirrTolerance = 1e-9;
    private const int XirrMaxIterations = 1000;

    /// <summary>XIRR, internal rate of return for irregularly-dated cash flows (Newton-Raphson).</summary>
    public static EngineResult<Value> Xirr(IReadOnlyList<Value> args)
    {
        if (!TryReadDatedFlows(args[0], args[1], "xirr", out var values, out var yearFractions, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // Zero amounts count as neither positive nor negative. Without at least one inflow and one
        // outflow the XNPV curve has no sign change, so no rate can make it zero.
        var hasPositive = false;
        var hasNegative = false;
        foreach (var v in values)
        {
            if (v > 0)
            {
                hasPositive = true;
            }
            else if (v < 0)
            {
                hasNegative = true;
            }
        }

        if (!hasPositive || !hasNegative)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("xirr",
                "all cash flows have the same sign; XIRR has no solution"));
        }

        // Defaults to 10% when no third argument is given, and is replaced by the argument when
        // one is.
        var guess = 0.1;
        if (args.Count > 2 && !FinancialValues.TryReadScalar(args[2], "xirr", "guess", out guess, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // The sum of absolute amounts, for example 210 for [-100, 110], is passed to the solver as
        // residualScale, so the residual is judged against the size of the flows.
        var amountScale = 0.0;
        foreach (var v in values)
        {
            amountScale += Math.Abs(v);
        }

        if (!Solve.NewtonWithBisection(
                rate =>
                {
                    // Returns NaN for a rate at or below -100% instead of evaluating a fractional
                    // power of a non-positive base.
                    if (1.0 + rate <= 0.0)
                    {
                        return double.NaN;
                    }
                    return XnpvAt(rate, values, yearFractions);
                },
                guess,
                lo: -0.999,
                hi: 1_000_000.0,
                tolerance: XirrTolerance,
                residualScale: amountScale,
                maxIterations: XirrMaxIterations,
                out var rate)
            || !double.IsFinite(rate))
        {
            // A solver failure and a non-finite root both produce the same convergence error,
            // which reports the iteration cap.
            return EngineResult<Value>.Fail(FinancialErrors.Convergence("xirr Newton-Raphson", XirrMaxIterations));
        }

        return FinancialValues.Scalar(rate, "xirr");
    }
}
