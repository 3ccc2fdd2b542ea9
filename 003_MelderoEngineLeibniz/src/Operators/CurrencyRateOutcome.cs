/*
 * Holds a currency rate lookup result as an immutable value: Ok keeps the rate both as a Value and
 * as a decimal with an optional warning, while Fail keeps only a non-null error.
 */
namespace Meldero.Engine.Leibniz.Operators;

public readonly struct CurrencyRateOutcome
{
    private CurrencyRateOutcome(bool isSuccess, Value rateValue, decimal rate, EngineError? error, EngineError? warning)
    {
        IsSuccess = isSuccess;
        RateValue = rateValue;
        Rate = rate;
        Error = error;
        Warning = warning;
    }

    public bool IsSuccess { get; }

    public Value RateValue { get; }

    public decimal Rate { get; }

    public EngineError? Error { get; }

    public EngineError? Warning { get; }

    public static CurrencyRateOutcome Ok(Value rateValue, decimal rate, EngineError? warning)
    {
        return new CurrencyRateOutcome(true, rateValue, rate, null, warning);
    }

    public static CurrencyRateOutcome Fail(EngineError error)
    {
        // On failure RateValue is left at its default and Rate is 0m, so callers must check
        // IsSuccess before reading them; a null error throws.
        return new CurrencyRateOutcome(false, default, 0m, error ?? throw new ArgumentNullException(nameof(error)), null);
    }
}
