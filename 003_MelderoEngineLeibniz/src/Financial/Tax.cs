/*
 * Scalar tax computations on a net or gross amount and a percentage rate. Each function reads the
 * amount and the rate by position and returns a scalar, a result bag, or the first read or domain
 * error. add_tax and tax_amount require a non-negative rate, while strip_tax and tax_from_gross
 * accept any rate above -100% because they divide by 1 + rate/100.
 */
namespace Meldero.Engine.Leibniz.Financial;

using Meldero.Engine.Connectors;

/// <summary>
/// FIN-05 markup &amp; tax (REGISTRY §FIN-05). Scalar: <c>add_tax</c>, <c>strip_tax</c>,
/// <c>tax_amount</c>, <c>tax_from_gross</c>. <c>tax_rate</c> needs the host's pre-loaded
/// jurisdiction rate table, which is not wired here; it surfaces as a typed, data-dependent refusal.
/// </summary>
internal static class Tax
{
    public static EngineResult<Value> AddTax(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadScalar(args[0], "add_tax", "amount", out double amount, out EngineError? error)
            || !FinancialValues.TryReadScalar(args[1], "add_tax", "rate", out double rate, out error))
            return EngineResult<Value>.Fail(error!);
        if (rate < 0d)
            return EngineResult<Value>.Fail(FinancialErrors.Domain("add_tax", "rate must be >= 0"));
        // The optional third argument must be a Bool; any other kind is refused rather than
        // coerced.
        bool reverseCharge = false;
        if (args.Count > 2)
        {
            if (args[2].Kind != ValueKind.Bool)
                return EngineResult<Value>.Fail(FinancialErrors.Domain("add_tax", "reverse_charge must be a Bool"));
            reverseCharge = args[2].AsBool;
        }
        if (reverseCharge)  // reverse charge: amount, tax amount
        {
            // In reverse-charge mode the amount is returned unchanged next to the tax as a
            // two-item result bag: amount 100 at rate 20 gives [100, 20].
            double tax = amount * rate / 100d;
            EngineResult<Value> amountValue = FinancialValues.Scalar(amount, "add_tax");
            EngineResult<Value> taxValue = FinancialValues.Scalar(tax, "add_tax");
            // Both scalars are built before either is checked, and a failure of the amount is
            // reported ahead of a failure of the tax.
            if (!amountValue.IsSuccess)
                return amountValue;
            if (!taxValue.IsSuccess)
                return taxValue;
            return EngineResult<Value>.Ok(FinancialValues.ResultBag([amountValue.Value, taxValue.Value]));
        }
        // Normal mode returns the gross: amount 100 at rate 20 gives 120.
        return FinancialValues.Scalar(amount * (1d + rate / 100d), "add_tax");
    }

    public static EngineResult<Value> StripTax(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadScalar(args[0], "strip_tax", "gross", out double gross, out EngineError? error)
            || !FinancialValues.TryReadScalar(args[1], "strip_tax", "rate", out double rate, out error))
            return EngineResult<Value>.Fail(error!);
        if (rate <= -100d)
            return EngineResult<Value>.Fail(FinancialErrors.Domain("strip_tax", "rate must be > -100%"));
        // Inverse of add_tax: gross 120 at rate 20 gives 100; a rate between -100 and 0 raises the
        // result above the gross.
        return FinancialValues.Scalar(gross / (1d + rate / 100d), "strip_tax");
    }

    public static EngineResult<Value> TaxAmount(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadScalar(args[0], "tax_amount", "amount", out double amount, out EngineError? error)
            || !FinancialValues.TryReadScalar(args[1], "tax_amount", "rate", out double rate, out error))
            return EngineResult<Value>.Fail(error!);
        if (rate < 0d)
            return EngineResult<Value>.Fail(FinancialErrors.Domain("tax_amount", "rate must be >= 0"));
        // Amount 100 at rate 20 gives 20.
        return FinancialValues.Scalar(amount * rate / 100d, "tax_amount");
    }

    // Tax contained in a gross amount: gross minus the net amount strip_tax would give.
    public static EngineResult<Value> TaxFromGross(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadScalar(args[0], "tax_from_gross", "gross", out double gross, out EngineError? error)
            || !FinancialValues.TryReadScalar(args[1], "tax_from_gross", "rate", out double rate, out error))
            return EngineResult<Value>.Fail(error!);
        if (rate <= -100d)
            return EngineResult<Value>.Fail(FinancialErrors.Domain("tax_from_gross", "rate must be > -100%"));
        double net = gross / (1d + rate / 100d);
        // Gross 120 at rate 20 gives net 100 and tax 20, the same figure tax_amount gives on the
        // net.
        return FinancialValues.Scalar(gross - net, "tax_from_gross");
    }

    /// <summary>
    /// The arguments are never read, so every call fails with the same error.
    /// </summary>
    public static EngineResult<Value> TaxRate(IReadOnlyList<Value> args) =>
        EngineResult<Value>.Fail(FinancialErrors.HostTableNotWired(
            "tax_rate", "the pre-loaded jurisdiction rate table (host-populated, §10.2)"));
}
