/*
 * Builds a per-period amortization table by checking the inputs, turning the annual rate into a
 * per-period rate through Tvm.TryScheduleRate, and running Tvm.BalanceWalk once over all periods.
 * Each row's principal is the change in balance across that period, and its interest is the
 * payment minus that principal. Every figure is converted back to decimal with a range check, and
 * the first value that does not fit fails the whole build.
 */
namespace Meldero.Engine.Leibniz.Financial;

public static class AmortizationSchedule
{
    public const int MaxPeriods = 9999;

    /// <summary>
    /// Builds a per-period amortization table from the same balance walk as <c>amort</c>.
    /// </summary>
    public static bool TryBuild(decimal presentValue, decimal annualRatePercent, decimal payment,
        int periods, decimal paymentsPerYear, decimal compoundingPerYear, bool beginMode,
        out IReadOnlyList<AmortizationPeriod> rows, out string? error)
    {
        // rows stays empty on every failure path, so callers get an empty list whenever false is
        // returned.
        rows = Array.Empty<AmortizationPeriod>();
        if (periods < 1 || periods > MaxPeriods)
        {
            error = $"Require 1 <= N <= {MaxPeriods} payments";
            return false;
        }
        if (paymentsPerYear <= 0m)
        {
            error = "P/Y must be positive";
            return false;
        }
        if (compoundingPerYear <= 0m)
        {
            error = "C/Y must be positive";
            return false;
        }

        double pv = (double)presentValue;
        double pmt = (double)payment;
        if (!Tvm.TryScheduleRate((double)annualRatePercent, (double)paymentsPerYear,
            (double)compoundingPerYear, out double i))
        {
            error = "Implied per-period rate is <= -100%";
            return false;
        }
        double[] balances = Tvm.BalanceWalk(pv, pmt, i, periods, beginMode);
        AmortizationPeriod[] result = new AmortizationPeriod[periods];
        for (int period = 1; period <= periods; period++)
        {
            // Example in END mode with PV 1000, PMT -100 and i 0.01: balance 910, principal 910 -
            // 1000 = -90, interest -100 - (-90) = -10.
            double principal = balances[period] - balances[period - 1];
            if (!TryDecimal(pmt - principal, out decimal interestAmount) ||
                !TryDecimal(principal, out decimal principalAmount) ||
                !TryDecimal(balances[period], out decimal balance))
            {
                error = $"Period {period} is outside the representable range";
                return false;
            }
            result[period - 1] = new AmortizationPeriod(period, interestAmount, principalAmount, balance);
        }
        rows = result;
        error = null;
        return true;
    }

    private static bool TryDecimal(double value, out decimal result)
    {
        // NaN, infinities and values beyond this magnitude make the row fail instead of being cast
        // to decimal.
        const double maximum = 7.922816251426434e+28;  // (double)decimal.MaxValue
        if (double.IsNaN(value) || double.IsInfinity(value) || value > maximum || value < -maximum)
        {
            result = 0m;
            return false;
        }
        result = (decimal)value;
        return true;
    }

    public readonly record struct AmortizationPeriod(int Period, decimal Interest, decimal Principal,
        decimal Balance);
}
