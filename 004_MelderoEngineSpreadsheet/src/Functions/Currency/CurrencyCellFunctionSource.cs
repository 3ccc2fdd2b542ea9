using Meldero.Engine.Leibniz;

namespace Meldero.Engine.Spreadsheet.Functions.Currency;

/// <summary>
/// The spreadsheet currency function source: <c>RATE(from,to[,asof])</c> exposes the
/// cached stored rate (ADR-0168, locked decision 6) and <c>CONVERT(amount,
/// from,to[,asof])</c> the exact stored-rate conversion. Both read the stored cache
/// through the injected <see cref="ISpreadsheetCurrencyProvider"/>; no network runs
/// here (locked decision 7). A cell value is never the rate's volatile basis -- the
/// base is fixed (EUR) and absent from the conversion arithmetic (locked decision
/// 2).
/// </summary>
/// <remarks>
/// <para><c>NoCurrencyRate</c> and an unknown currency are graduated Leibniz faults
/// (<c>function.not-found</c> / <c>function.domain</c>); a source the provider
/// cannot reach is likewise reported as <c>function.domain</c>.</para>
/// <para>The currently-deprecated Leibniz <c>GetMarketRate</c>/<c>ConvertCurrency</c>
/// built-ins (removed by ADR-0171 in a later phase) keep reaching the same provider
/// through their own call sites (locked decision 9); both surfaces share one store.</para>
/// </remarks>
public sealed class CurrencyCellFunctionSource : ILeibnizFunctionSource
{
    /// <summary>The canonical <c>RATE</c> function name.</summary>
    public const string RateFunction = "RATE";

    /// <summary>The canonical <c>CONVERT</c> function name.</summary>
    public const string ConvertFunction = "CONVERT";

    private const string Category = "currency";

    private readonly ISpreadsheetCurrencyProvider _provider;

    /// <summary>
    /// Creates the currency source over a provider.
    /// </summary>
    /// <param name="provider">the spreadsheet currency provider (the store-backed store).</param>
    public CurrencyCellFunctionSource(ISpreadsheetCurrencyProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    /// <inheritdoc />
    public bool TryInvoke(
        string name,
        IReadOnlyList<Value> args,
        FunctionInvocationContext context,
        out EngineResult<Value> result)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(args);

        // Arity is checked here, before Rate and Convert index args directly, so args[1] and
        // args[2] are always present. Returning true with a failed result reports a miscalled RATE
        // as RATE's own error rather than as an unknown name.
        if (IsName(name, RateFunction))
        {
            if (args.Count < 2 || args.Count > 3)
            {
                result = EngineResult<Value>.Fail(
                    SpreadsheetFunctionErrors.Arity(RateFunction, 2, 3, args.Count));
                return true;
            }

            result = Rate(args);
            return true;
        }

        if (IsName(name, ConvertFunction))
        {
            if (args.Count < 3 || args.Count > 4)
            {
                result = EngineResult<Value>.Fail(
                    SpreadsheetFunctionErrors.Arity(ConvertFunction, 3, 4, args.Count));
                return true;
            }

            result = Convert(args);
            return true;
        }

        // Reached only for names that are neither RATE nor CONVERT.
        result = default;
        return false;
    }

    /// <inheritdoc />
    public bool TryGet(string name, out FunctionDescriptor? descriptor)
    {
        // These arity bounds must match the ones TryInvoke checks. Change both together.
        if (IsName(name, RateFunction))
        {
            descriptor = new FunctionDescriptor(
                RateFunction,
                MinArity: 2,
                MaxArity: 3,
                Category: Category,
                IsRefreshable: false);
            return true;
        }

        if (IsName(name, ConvertFunction))
        {
            descriptor = new FunctionDescriptor(
                ConvertFunction,
                MinArity: 3,
                MaxArity: 4,
                Category: Category,
                IsRefreshable: false);
            return true;
        }

        descriptor = null;
        return false;
    }

    private EngineResult<Value> Rate(IReadOnlyList<Value> args)
    {
        // Arguments are checked in position order and the first failure is returned. A code is
        // only checked for being text here; its shape is validated by the provider.
        if (!TryCode(args[0], RateFunction, "from", out var from, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (!TryCode(args[1], RateFunction, "to", out var to, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (!TryOptionalDate(args, 2, RateFunction, out var asof, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // The identity projection: RATE returns the resolved rate unchanged.
        return MapOutcome(
            _provider.GetRate(from, to, asof),
            RateFunction,
            rate => rate);
    }

    private EngineResult<Value> Convert(IReadOnlyList<Value> args)
    {
        // The amount is validated before the codes, so a non-numeric amount fails even when the
        // codes are also bad.
        if (!TryAmount(args[0], ConvertFunction, out var amount, out var error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (!TryCode(args[1], ConvertFunction, "from", out var from, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (!TryCode(args[2], ConvertFunction, "to", out var to, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        if (!TryOptionalDate(args, 3, ConvertFunction, out var asof, out error))
        {
            return EngineResult<Value>.Fail(error!);
        }

        // The conversion is exact decimal multiplication: 100 at a rate of 1.0850 gives 108.5000.
        return MapOutcome(
            _provider.GetRate(from, to, asof),
            ConvertFunction,
            rate => amount * rate);
    }

    private static EngineResult<Value> MapOutcome(
        SpreadsheetRateOutcome outcome,
        string function,
        Func<decimal, decimal> project)
    {
        // The projection runs only on Found. Failures keep the provider's detail and fall back to
        // fixed text when it is null. SourceFailure and any unlisted status both become domain
        // errors.
        switch (outcome.Status)
        {
            case SpreadsheetRateStatus.Found:
                return EngineResult<Value>.Ok(Value.Decimal(project(outcome.Rate)));

            case SpreadsheetRateStatus.NoRate:
                return EngineResult<Value>.Fail(
                    SpreadsheetFunctionErrors.NotFound(function, outcome.Detail ?? "no rate available"));

            case SpreadsheetRateStatus.UnknownCurrency:
                return EngineResult<Value>.Fail(
                    SpreadsheetFunctionErrors.Domain(function, outcome.Detail ?? "unknown currency code"));

            default:
                return EngineResult<Value>.Fail(
                    SpreadsheetFunctionErrors.Domain(function, outcome.Detail ?? "rate source unavailable"));
        }
    }

    private static bool TryCode(Value v, string function, string role, out string code, out EngineError? error)
    {
        var unwrapped = Unwrap(v);
        // Numbers are rejected outright. Trimming and casing of the code are left to the provider.
        if (unwrapped.Kind != ValueKind.Text)
        {
            code = string.Empty;
            error = SpreadsheetFunctionErrors.Domain(
                function, $"{role} must be a currency code (text), got {unwrapped.Kind}");
            return false;
        }

        code = unwrapped.AsText;
        error = null;
        return true;
    }

    private static bool TryAmount(Value v, string function, out decimal amount, out EngineError? error)
        => SpreadsheetValues.TryScalar(v, function, "amount", out amount, out error);

    private static bool TryOptionalDate(
        IReadOnlyList<Value> args,
        int at,
        string function,
        out DateOnly? asof,
        out EngineError? error)
    {
        asof = null;
        error = null;
        // A missing optional argument means the live rate. An explicitly blank cell means the
        // same, as the Missing case shows.
        if (args.Count <= at)
        {
            return true;
        }

        var unwrapped = Unwrap(args[at]);
        switch (unwrapped.Kind)
        {
            case ValueKind.Missing:
                return true;

            case ValueKind.Date:
                // Only the calendar date is kept. The time of day is discarded.
                asof = DateOnly.FromDateTime(unwrapped.AsDate.DateTime);
                return true;

            case ValueKind.Text:
                // Invariant culture makes the accepted text the same on every host.
                if (DateOnly.TryParseExact(
                        unwrapped.AsText,
                        "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out var parsed))
                {
                    asof = parsed;
                    return true;
                }

                error = SpreadsheetFunctionErrors.Domain(function, $"date '{unwrapped.AsText}' is not an ISO-8601 date");
                return false;

            default:
                error = SpreadsheetFunctionErrors.Domain(
                    function, $"date must be a date, got {unwrapped.Kind}");
                return false;
        }
    }

    private static Value Unwrap(Value v)
    {
        // Only one-element bags are unwrapped. Larger bags stay bags and fail the callers' kind
        // checks.
        return v.Kind == ValueKind.Bag && v.AsBag.Count == 1 ? v.AsBag[0] : v;
    }

    /// <summary>
    /// Case-insensitive ordinal comparison: "rate", "Rate" and "RATE" all match, with no
    /// culture-specific casing.
    /// </summary>
    private static bool IsName(string name, string canonical)
        => string.Equals(name, canonical, StringComparison.OrdinalIgnoreCase);
}
