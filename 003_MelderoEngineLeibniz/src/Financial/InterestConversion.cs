/*
 * Converts interest rates between nominal, effective and other compounding frequencies. Each
 * function reads its arguments with TryReadScalar, refuses domains where the maths breaks,
 * evaluates one Math.Pow formula and returns it through FinancialValues.Scalar. Rates go in and
 * come out as percentages.
 */
namespace Meldero.Engine.Leibniz.Financial;

/// <summary>
/// Nominal ↔ effective interest and rate-frequency conversion functions.
/// Rates are percentages; frequencies are compounding periods per year.
/// </summary>
/// <remarks>
/// <para><b>Vocabulary:</b></para>
/// <list type="bullet">
///   <item><c>nom_to_eff(nominal, compounding_frequency)</c> — effective annual rate
///   from a nominal rate compounded <c>C/Y</c> times a year:
///   <c>100·((1 + i/(100·C/Y))^(C/Y) − 1)</c>.</item>
///   <item><c>eff_to_nom(eff, compounding_frequency)</c> — the inverse:
///   <c>100·C/Y·((1 + eff/100)^(1/(C/Y)) − 1)</c>.</item>
///   <item><c>rate_convert(rate, from_frequency, to_frequency)</c> — the equivalent
///   rate at another compounding frequency.</item>
/// </list>
/// </remarks>
internal static class InterestConversion
{
    public static EngineResult<Value> NomToEff(IReadOnlyList<Value> args)
    {
        // The reads are chained with ||, so the first bad argument's error is the one returned.
        if (!FinancialValues.TryReadScalar(args[0], "nom_to_eff", "nominal rate", out var nominal, out var error)
            || !FinancialValues.TryReadScalar(args[1], "nom_to_eff", "C/Y", out var cy, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // A zero C/Y would divide by zero. A fractional C/Y is accepted.
        if (cy <= 0.0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("nom_to_eff", "C/Y must be positive"));
        }

        // For example, nominal 12 with C/Y 12 gives 100·(1.01^12 − 1) ≈ 12.6825.
        return FinancialValues.Scalar(
            100.0 * (Math.Pow(1.0 + nominal / (100.0 * cy), cy) - 1.0), "nom_to_eff");
    }

    public static EngineResult<Value> EffToNom(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadScalar(args[0], "eff_to_nom", "effective rate", out var eff, out var error)
            || !FinancialValues.TryReadScalar(args[1], "eff_to_nom", "C/Y", out var cy, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (cy <= 0.0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("eff_to_nom", "C/Y must be positive"));
        }

        // At −100% or below, the base 1 + eff/100 is zero or negative, and a fractional power of
        // it has no real value.
        if (eff <= -100.0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("eff_to_nom", "effective rate must be > -100%"));
        }

        // This inverts nom_to_eff: an effective rate of 12.6825 with C/Y 12 gives back about 12.
        return FinancialValues.Scalar(
            100.0 * cy * (Math.Pow(1.0 + eff / 100.0, 1.0 / cy) - 1.0), "eff_to_nom");
    }

    public static EngineResult<Value> RateConvert(IReadOnlyList<Value> args)
    {
        if (!FinancialValues.TryReadScalar(args[0], "rate_convert", "rate", out var rate, out var error)
            || !FinancialValues.TryReadScalar(args[1], "rate_convert", "from-frequency", out var fromF, out error)
            || !FinancialValues.TryReadScalar(args[2], "rate_convert", "to-frequency", out var toF, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (fromF <= 0.0 || toF <= 0.0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain("rate_convert", "both frequencies must be positive"));
        }

        // Converts the percentage to a fraction before the per-period checks and the power.
        var r = rate / 100.0;
        // A per-period base of zero or below has no real fractional power, so it is refused before
        // Pow runs.
        if (1.0 + r / fromF <= 0.0)
        {
            return EngineResult<Value>.Fail(FinancialErrors.Domain(
                "rate_convert", "implied per-period rate is <= -100%"));
        }

        // Keeps annual growth equal, with (1+r/from)^from equal to (1+x/to)^to. For example, 12 at
        // 12 periods becomes 12.6825 at 1 period, or 4·(1.01^3 − 1)·100 ≈ 12.1204 at 4 periods.
        return FinancialValues.Scalar(
            toF * (Math.Pow(1.0 + r / fromF, fromF / toF) - 1.0) * 100.0, "rate_convert");
    }
}
