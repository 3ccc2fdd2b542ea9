using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Localisation;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Financial;

namespace Meldero.Desktop.ViewModels.Financial;

/// <summary>
/// What every Financial worksheet shares: the engine's financial registry, reading the typed fields,
/// and the result or error card the views bind.
/// </summary>
public abstract partial class FinancialWorksheetViewModel : ObservableObject
{
    protected FinancialWorksheetViewModel(FinancialFunctionRegistry functions)
    {
        Functions = functions ?? throw new ArgumentNullException(nameof(functions));
    }

    protected FinancialFunctionRegistry Functions { get; }

    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private string _errorText = string.Empty;
    [ObservableProperty] private string _resultLabel = string.Empty;
    [ObservableProperty] private string _resultText = string.Empty;
    [ObservableProperty] private string _resultMeta = string.Empty;

    /// <summary>Solves the worksheet's missing field; a bad entry or an engine refusal shows as the error.</summary>
    [RelayCommand]
    public void Compute()
    {
        HasError = false;
        ErrorText = string.Empty;
        try
        {
            Solve();
        }
        catch (FinancialInputException ex)
        {
            ShowError(ex.Message);
        }
    }

    protected abstract void Solve();

    protected void ShowResult(string label, string text, string meta = "")
    {
        ResultLabel = label;
        ResultText = text;
        ResultMeta = meta;
        HasResult = true;
    }

    protected virtual void ShowError(string text)
    {
        HasResult = false;
        ErrorText = text;
        HasError = true;
    }

    /// <summary>Calls a financial function by name; its failure becomes the engine's message.</summary>
    protected Value Call(string name, params Value[] args) => FinancialText.Call(Functions.TryInvoke, name, args);

    protected decimal CallNumber(string name, params Value[] args) => Call(name, args).AsDecimal;

    protected static decimal Number(string? text, string field) => FinancialText.Number(text, field);

    protected static DateOnly Date(string? text, string field) => FinancialText.Date(text, field);
}

/// <summary>A typed entry that cannot be read, or an engine refusal; its message is shown as is.</summary>
public sealed class FinancialInputException(string message) : Exception(message);

/// <summary>A registry's TryInvoke: false for an unknown name, else the call's result.</summary>
public delegate bool FunctionInvoker(string name, IReadOnlyList<Value> args, out EngineResult<Value> result);

/// <summary>Reading and showing the numbers, dates and engine errors of the Financial screens.</summary>
public static class FinancialText
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static Value Call(FunctionInvoker functions, string name, IReadOnlyList<Value> args)
    {
        if (!functions(name, args, out var result))
            throw new FinancialInputException(name);
        if (!result.IsSuccess)
            throw new FinancialInputException(ErrorMessage(result.Error!));
        return result.Value;
    }

    /// <summary>The engine's own words: the input it names, else its detail, else its code.</summary>
    public static string ErrorMessage(EngineError error)
    {
        foreach (var slot in new[] { "input", "detail", "expression", "connector" })
            if (error.Slots.TryGetValue(slot, out var text) && text is not null)
                return slot == "connector" ? $"{error.Code}: {text}" : text.ToString()!;
        return error.Code;
    }

    public static decimal Number(string? text, string field)
    {
        var s = (text ?? string.Empty).Trim().Replace('−', '-').Replace(",", string.Empty);
        if (s.Length == 0)
            throw new FinancialInputException(Loc.Get("financial.error.empty", field));
        if (!decimal.TryParse(s, NumberStyles.Float, Invariant, out var value))
            throw new FinancialInputException(Loc.Get("financial.error.number", field));
        return value;
    }

    public static DateOnly Date(string? text, string field)
    {
        if (!DateOnly.TryParseExact((text ?? string.Empty).Trim(), "yyyy-MM-dd", Invariant, DateTimeStyles.None, out var date))
            throw new FinancialInputException(Loc.Get("financial.error.date", field));
        return date;
    }

    public static Value DateValue(DateOnly date) => Value.Date(new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero));

    public static string DateText(DateOnly date) => date.ToString("yyyy-MM-dd", Invariant);

    /// <summary>A money amount: two places, grouped, with a true minus sign.</summary>
    public static string Money(decimal value) => Signed(Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("#,##0.00", Invariant));

    /// <summary>A rate or a count: up to four places.</summary>
    public static string Plain(decimal value) => Signed(Math.Round(value, 4, MidpointRounding.AwayFromZero).ToString("#,##0.####", Invariant));

    /// <summary>The entry form of a value: what the person could type back.</summary>
    public static string Entry(decimal value, int places) => Math.Round(value, places, MidpointRounding.AwayFromZero).ToString(places == 2 ? "0.00" : "0.##########", Invariant);

    private static string Signed(string text) => text.StartsWith('-') && text.Trim('-', '0', '.', ',').Length > 0 ? "−" + text[1..] : text.TrimStart('-');
}
