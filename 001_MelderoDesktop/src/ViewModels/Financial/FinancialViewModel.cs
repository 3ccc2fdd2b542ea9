/*
 * Runs the financial mode: seven TVM register fields, a solver that asks the engine for one of
 * five registers from the other six, a cache of worksheet view models, and output to the tape and
 * a receipt printer. Solving stores the full result in _exact while the field shows a rounded
 * entry, and RegisterValue uses that stored value until the field's text changes. Registers and
 * TvmLines both read through RegisterValue, so the chips, tape lines and later solves all see the
 * same numbers. Printing first writes the batch to the tape through Send, then sends an ASCII text
 * of it to the ESC/POS connector.
 */
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Input;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Tape;
using Meldero.Engine.Connectors.Registry;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Financial;
using Meldero.Engine.Leibniz.Operators;
using Meldero.Engine.Leibniz.Statistics;

namespace Meldero.Desktop.ViewModels.Financial;

/// <summary>One entry of the worksheet list.</summary>
public sealed record FinancialWorksheetItem(FinancialWorksheetTarget Target, string Title);

/// <summary>
/// Financial mode: the TVM registers (solve the missing one), the worksheets, and the batches sent to
/// the program's tape session and, for a printout, to the <c>print.escpos</c> connector.
/// </summary>
public sealed partial class FinancialViewModel : ObservableObject
{
    /// <summary>
    /// All register kinds in declaration order; Solve passes the other registers to the engine in
    /// this order and TvmLines zips chips with it, so the order is positional.
    /// </summary>
    private static readonly FinancialRegisterKind[] Kinds = Enum.GetValues<FinancialRegisterKind>();

    private readonly DesktopTapeSession _session;
    private readonly IConnectorRegistry? _connectors;
    private readonly IConnectorContext? _connectorContext;
    private readonly FinancialFunctionRegistry _functions = new();
    /// <summary>
    /// Filled lazily by Worksheet, one view model per target.
    /// </summary>
    private readonly Dictionary<FinancialWorksheetTarget, FinancialWorksheetViewModel> _worksheets = new();

    /// <summary>A solved register keeps its full value while its shown entry is left as it was.</summary>
    private readonly Dictionary<FinancialRegisterKind, (string Text, decimal Value)> _exact = new();

    public FinancialViewModel(DesktopTapeSession session, IConnectorRegistry? connectors = null, IConnectorContext? connectorContext = null)
    {
        // The session is required; without connectors or a context, printing reports that no
        // printer is available, but the tape still works.
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _connectors = connectors;
        _connectorContext = connectorContext;
        Worksheets = Enum.GetValues<FinancialWorksheetTarget>()
            .Select(t => new FinancialWorksheetItem(t, Loc.Get("financial.worksheet." + t)))
            .ToList();
    }

    public IReadOnlyList<FinancialWorksheetItem> Worksheets { get; }

    /// <summary>Money shown on the tape and printouts; the settings carry no currency yet.</summary>
    public string Currency { get; init; } = string.Empty;

    /// <summary>
    /// Each field notifies Registers, so the chip list is rebuilt whenever any entry or the solved
    /// marker changes.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Registers))] private string _nText = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Registers))] private string _iyText = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Registers))] private string _pvText = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Registers))] private string _pmtText = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Registers))] private string _fvText = string.Empty;
    /// <summary>
    /// P/Y and C/Y start at 12 and are never solved, only typed.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Registers))] private string _pyText = "12";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Registers))] private string _cyText = "12";
    /// <summary>
    /// Null until the first successful Solve, which is the only place it is set.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Registers))] private FinancialRegisterKind? _solvedRegister;

    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private string _errorText = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsTvm))] private FinancialWorksheetViewModel? _currentWorksheet;

    public bool IsTvm => CurrentWorksheet is null;

    /// <summary>The seven registers as chips, the solved one marked.</summary>
    public IReadOnlyList<FinancialRegisterChip> Registers => Kinds.Select(Chip).ToList();

    public static string Label(FinancialRegisterKind kind) => kind switch
    {
        FinancialRegisterKind.N => "N",
        FinancialRegisterKind.InterestPerYear => "I/Y",
        FinancialRegisterKind.PresentValue => "PV",
        FinancialRegisterKind.Payment => "PMT",
        FinancialRegisterKind.FutureValue => "FV",
        FinancialRegisterKind.PaymentsPerYear => "P/Y",
        _ => "C/Y",
    };

    public string GetText(FinancialRegisterKind kind) => kind switch
    {
        FinancialRegisterKind.N => NText,
        FinancialRegisterKind.InterestPerYear => IyText,
        FinancialRegisterKind.PresentValue => PvText,
        FinancialRegisterKind.Payment => PmtText,
        FinancialRegisterKind.FutureValue => FvText,
        FinancialRegisterKind.PaymentsPerYear => PyText,
        _ => CyText,
    };

    public void SetText(FinancialRegisterKind kind, string text)
    {
        switch (kind)
        {
            case FinancialRegisterKind.N: NText = text; break;
            case FinancialRegisterKind.InterestPerYear: IyText = text; break;
            case FinancialRegisterKind.PresentValue: PvText = text; break;
            case FinancialRegisterKind.Payment: PmtText = text; break;
            case FinancialRegisterKind.FutureValue: FvText = text; break;
            case FinancialRegisterKind.PaymentsPerYear: PyText = text; break;
            default: CyText = text; break;
        }
    }

    /// <summary>A register's value: the solved value while its entry is unchanged, else the typed one.</summary>
    public decimal RegisterValue(FinancialRegisterKind kind)
        => _exact.TryGetValue(kind, out var exact) && exact.Text == GetText(kind)
            ? exact.Value
            : FinancialText.Number(GetText(kind), Label(kind));

    /// <summary>
    /// PV, PMT and FV are shown and entered with two places; the other registers use up to four.
    /// </summary>
    private static bool IsMoney(FinancialRegisterKind kind) => kind is FinancialRegisterKind.PresentValue
        or FinancialRegisterKind.Payment or FinancialRegisterKind.FutureValue;

    private FinancialRegisterChip Chip(FinancialRegisterKind kind)
    {
        decimal? value = null;
        // An empty or unreadable entry leaves value null, so the chip shows the raw text; a lifted
        // comparison with null is false, so the chip is not marked negative.
        try { value = RegisterValue(kind); }
        catch (FinancialInputException) { }
        var text = value is decimal v ? (IsMoney(kind) ? FinancialText.Money(v) : FinancialText.Plain(v)) : GetText(kind);
        return new FinancialRegisterChip(Label(kind), text, value < 0, SolvedRegister == kind);
    }

    /// <summary>Solves one of N, I/Y, PV, PMT, FV from the other four with P/Y and C/Y.</summary>
    [RelayCommand]
    public void Solve(FinancialRegisterKind kind)
    {
        HasError = false;
        ErrorText = string.Empty;
        // Only the five flow registers have a solver; P/Y and C/Y map to null, and the call
        // returns after clearing the error.
        var function = kind switch
        {
            FinancialRegisterKind.N => "tvm_n",
            FinancialRegisterKind.InterestPerYear => "tvm_iy",
            FinancialRegisterKind.PresentValue => "tvm_pv",
            FinancialRegisterKind.Payment => "tvm_pmt",
            FinancialRegisterKind.FutureValue => "tvm_fv",
            _ => null,
        };
        if (function is null)
            return;
        try
        {
            // The six other registers in Kinds order, with any solved value taken at full
            // precision; one unreadable entry throws, and the solve stops with that entry's
            // message.
            var args = Kinds.Where(k => k != kind).Select(k => Value.Decimal(RegisterValue(k))).ToArray();
            var value = FinancialText.Call(_functions.TryInvoke, function, args).AsDecimal;
            // Rounded to the form a person would type, e.g. 1234.5678 as money becomes "1234.57"
            // and 0.0412345 as a rate becomes "0.0412".
            var text = FinancialText.Entry(value, IsMoney(kind) ? 2 : 4);
            // _exact is written before SetText, so the Registers refresh raised by the text change
            // already reads the stored value for this entry.
            _exact[kind] = (text, value);
            SetText(kind, text);
            SolvedRegister = kind;
        }
        catch (FinancialInputException ex)
        {
            ErrorText = ex.Message;
            HasError = true;
        }
    }

    [RelayCommand]
    private void OpenWorksheet(FinancialWorksheetTarget target) => CurrentWorksheet = Worksheet(target);

    [RelayCommand]
    private void ShowTvm() => CurrentWorksheet = null;

    /// <summary>The worksheet of a target, made once so that it keeps its entries.</summary>
    public FinancialWorksheetViewModel Worksheet(FinancialWorksheetTarget target)
    {
        if (_worksheets.TryGetValue(target, out var sheet))
            return sheet;
        // The default arm builds the statistics worksheet with its own statistics registry; the
        // amortization sheet also receives this view model.
        return _worksheets[target] = target switch
        {
            FinancialWorksheetTarget.CashFlow => new CashFlowWorksheetViewModel(_functions),
            FinancialWorksheetTarget.Amortization => new AmortizationWorksheetViewModel(_functions, this),
            FinancialWorksheetTarget.Bond => new BondWorksheetViewModel(_functions),
            FinancialWorksheetTarget.Depreciation => new DepreciationWorksheetViewModel(_functions),
            FinancialWorksheetTarget.Breakeven => new BreakevenWorksheetViewModel(_functions),
            FinancialWorksheetTarget.ProfitMargin => new ProfitMarginWorksheetViewModel(_functions),
            FinancialWorksheetTarget.InterestConversion => new InterestConversionWorksheetViewModel(_functions),
            FinancialWorksheetTarget.TaxRates => new TaxRatesWorksheetViewModel(_functions),
            FinancialWorksheetTarget.Date => new DateWorksheetViewModel(_functions),
            FinancialWorksheetTarget.PercentChange => new PercentChangeWorksheetViewModel(_functions),
            _ => new StatisticsWorksheetViewModel(_functions, new StatisticsFunctionRegistry()),
        };
    }

    /// <summary>The TVM card as tape lines: a date stamp, then each register that holds a value.</summary>
    public IReadOnlyList<FinancialTapeLine> TvmLines()
    {
        // The stamp uses local time.
        var lines = new List<FinancialTapeLine> { FinancialTapeLine.DateStamp(DateTime.Now.ToString("yyyy-MM-dd HH:mm")) };
        // Registers is built from Kinds, so zipping pairs each chip with its own kind.
        foreach (var chip in Registers.Zip(Kinds))
        {
            decimal value;
            try { value = RegisterValue(chip.Second); }
            catch (FinancialInputException) { continue; }
            lines.Add(new FinancialTapeLine(chip.First.Label, chip.First.ValueText, chip.First.IsNegative,
                IsTotal: chip.First.IsSolved, Amount: value));
        }
        return lines;
    }

    [RelayCommand]
    private void SendReceipt() => Send(FinancialTapeBatch.Receipt("TVM", Currency, TvmLines()));

    [RelayCommand]
    private void CloseCard() => Send(FinancialTapeBatch.CloseCard(Currency));

    /// <summary>A printout goes on the tape and to the receipt printer.</summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        HasError = false;
        var batch = FinancialTapeBatch.Printing(Currency, TvmLines());
        // The batch goes on the tape before the printer check, so it is recorded even when no
        // printer is set up or printing fails.
        Send(batch);
        if (_connectors is null || _connectorContext is null)
        {
            ErrorText = Loc.Get("financial.print.noPrinter");
            HasError = true;
            return;
        }
        var printed = await new EscPosPrintOperator(_connectors, _connectorContext).PrintAsync(EscPosDocument(batch));
        // A failed call shows the engine's message; a successful call whose value is not true
        // shows the not-acknowledged text.
        if (!printed.IsSuccess || !printed.Value.AsBool)
        {
            ErrorText = printed.IsSuccess ? Loc.Get("financial.print.notAcknowledged") : FinancialText.ErrorMessage(printed.Error!);
            HasError = true;
            return;
        }
        StatusText = Loc.Get("financial.print.done", batch.Lines.Count);
    }

    /// <summary>Writes a batch into the program's tape session: a heading, then a result a line.</summary>
    public void Send(FinancialTapeBatch batch)
    {
        var tape = _session.Tape;
        var kind = batch.Kind.ToString().ToLowerInvariant();
        // The lowercased batch kind, e.g. "closecard", tags the heading and every annotation line;
        // a heading that is not a close-card heading, with an empty Currency, is just the context.
        tape.AppendAnnotation(batch.Kind == FinancialTapeBatchKind.CloseCard
            ? Loc.Get("financial.tape.closeCard", batch.Context)
            : $"{batch.Context} {batch.Currency}".Trim(), [kind]);
        foreach (var line in batch.Lines)
        {
            // Lines with an amount go in as tape results with their shown text and label; the
            // other lines become annotations.
            if (line.Amount is decimal amount)
                tape.AppendResult(Value.Decimal(amount), line.Value, line.Label);
            else
                tape.AppendAnnotation(line.Value, [kind]);
        }
        StatusText = Loc.Get("financial.tape.sent", batch.Lines.Count);
    }

    /// <summary>The printout's text, one line a tape line; the print.escpos connector frames it (initialise, feed and cut).</summary>
    private static byte[] EscPosDocument(FinancialTapeBatch batch)
    {
        var text = new StringBuilder($"{batch.Context} {batch.Currency}".Trim()).Append('\n');
        foreach (var line in batch.Lines)
            text.Append(line.Label.PadRight(8)).Append(line.Value.Replace('−', '-').PadLeft(24)).Append('\n');
        return Encoding.ASCII.GetBytes(text.ToString());
    }
}
