using System.Globalization;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Display;

namespace Meldero.Desktop.Input;

/// <summary>
/// The simple calculator's input state machine: digits compose a number, an operator commits it,
/// <c>=</c> evaluates the line (<c>[-]N[OPN[-]M ...]=</c>) through <see cref="ICalcEvaluator"/>.
/// Each result counts one item and adds to the grand total; Ans recalls the last result.
/// </summary>
public sealed class SimpleCalculatorMachine : ICalculatorInput
{
    private readonly ICalcEvaluator _evaluator;
    private readonly DisplayNumberFormatter _formatter;
    private readonly AngleMode _angleMode;
    private readonly bool _externalGrandTotal;

    // The committed line in linear syntax: numbers and operators in turn.
    private readonly List<(string Source, EchoToken Echo)> _line = new();
    private string _entry = string.Empty;
    private IReadOnlyList<EchoToken> _echo = Array.Empty<EchoToken>();
    private DisplayNumber? _result;
    private decimal? _ans;
    private string _error = string.Empty;
    private decimal _grandTotal;
    private int _itemCount;

    public SimpleCalculatorMachine(
        ICalcEvaluator evaluator,
        DisplayNumberFormatter formatter,
        AngleMode angleMode = AngleMode.Degrees,
        bool externalGrandTotal = false)
    {
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        _formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        _angleMode = angleMode;
        // With an outside grand total (the expanded tape's), the items and total come only
        // through SyncGrandTotal, so a result is not counted twice and AC leaves them.
        _externalGrandTotal = externalGrandTotal;
        State = BuildState();
    }

    public CalcInputState State { get; private set; }

    public event EventHandler<CalcInputChanged>? Changed;

    public void Execute(CalcCommand command)
    {
        switch (command)
        {
            case CalcCommand.Digit d:
                StartEntry();
                // A lone zero is replaced, so "0" then "5" reads "5".
                _entry = _entry is "0" or "-0" ? _entry[..^1] + d.Value : _entry + d.Value;
                break;
            case CalcCommand.DecimalPoint:
                StartEntry();
                if (!_entry.Contains('.'))
                    _entry = _entry.TrimStart('-').Length == 0 ? _entry + "0." : _entry + ".";
                break;
            case CalcCommand.Negate:
                // After a result, ± negates that result as the start of a new line.
                if (_entry.Length == 0 && _result is not null && _ans is { } last)
                {
                    StartEntry();
                    _entry = last.ToString(CultureInfo.InvariantCulture);
                }
                if (_entry.Length > 0)
                    _entry = _entry.StartsWith('-') ? _entry[1..] : "-" + _entry;
                break;
            case CalcCommand.Ans when _ans is { } ans:
                StartEntry();
                _entry = ans.ToString(CultureInfo.InvariantCulture);
                break;
            case CalcCommand.RecallValue recall:
                StartEntry();
                _entry = recall.Value.ToString(CultureInfo.InvariantCulture);
                break;
            case CalcCommand.Operator op:
                CommitOperator(op.Kind);
                break;
            case CalcCommand.Equal:
                Evaluate();
                break;
            case CalcCommand.Backspace:
                _error = string.Empty;
                if (_entry.Length > 0)
                    _entry = _entry[..^1] is "-" ? string.Empty : _entry[..^1];
                break;
            case CalcCommand.AllClear:
                _line.Clear();
                _entry = string.Empty;
                _echo = Array.Empty<EchoToken>();
                _result = null;
                _error = string.Empty;
                if (_externalGrandTotal)
                    break;
                _grandTotal = 0m;
                _itemCount = 0;
                break;
        }

        // Every command reports, a rejected one with the state unchanged.
        State = BuildState();
        Changed?.Invoke(this, new CalcInputChanged(State));
    }

    /// <summary>A new entry after a result or an error begins a new line.</summary>
    private void StartEntry()
    {
        if (_result is null && _error.Length == 0)
            return;
        _result = null;
        _error = string.Empty;
        _line.Clear();
        _echo = Array.Empty<EchoToken>();
    }

    private void CommitOperator(OperatorKind kind)
    {
        var (source, glyph) = kind switch
        {
            OperatorKind.Add => ("+", "+"),
            OperatorKind.Subtract => ("-", "−"),
            OperatorKind.Multiply => ("*", "×"),
            _ => ("/", "÷"),
        };
        var op = (source, new EchoToken(glyph, EchoTokenKind.Operator));
        if (_entry.Length > 0)
        {
            _line.Add((_entry, new EchoToken(EntryText(_entry), EchoTokenKind.Number)));
        }
        else if (_line.Count > 0)
        {
            // A second operator in a row replaces the first.
            _line.RemoveAt(_line.Count - 1);
        }
        else if (_result is not null && _ans is { } ans)
        {
            // An operator right after a result carries on from it.
            _line.Add((ans.ToString(CultureInfo.InvariantCulture), new EchoToken(_result.Text, EchoTokenKind.Number)));
        }
        else
        {
            return;
        }

        _result = null;
        _error = string.Empty;
        _entry = string.Empty;
        _line.Add(op);
        _echo = _line.Select(p => p.Echo).ToArray();
    }

    private void Evaluate()
    {
        if (_entry.Length > 0)
            _line.Add((_entry, new EchoToken(EntryText(_entry), EchoTokenKind.Number)));
        // A trailing operator has no right operand; it is dropped.
        else if (_line.Count > 0)
            _line.RemoveAt(_line.Count - 1);
        _entry = string.Empty;
        if (_line.Count == 0)
            return;

        _echo = _line.Select(p => p.Echo).ToArray();
        var outcome = _evaluator.Evaluate(string.Concat(_line.Select(p => p.Source)) + "=");
        _line.Clear();
        if (!outcome.IsSuccess || outcome.Value is not { } value)
        {
            _result = null;
            _error = outcome.Error ?? string.Empty;
            return;
        }

        _result = _formatter.Format(value);
        if (value.Kind is ValueKind.Decimal or ValueKind.BigInteger)
        {
            _ans = value.Kind == ValueKind.Decimal ? value.AsDecimal : (decimal)value.AsBigInteger;
            if (!_externalGrandTotal)
                _grandTotal += _ans.Value;
        }
        if (!_externalGrandTotal)
            _itemCount++;
    }

    /// <summary>Takes the grand total and item count kept elsewhere (the expanded tape's) and shows them.</summary>
    public void SyncGrandTotal(decimal grandTotal, int itemCount)
    {
        _grandTotal = grandTotal;
        _itemCount = itemCount;
        State = BuildState();
        Changed?.Invoke(this, new CalcInputChanged(State));
    }

    /// <summary>The typed number as shown: the settings' decimal mark and a true minus sign.</summary>
    private string EntryText(string entry) =>
        entry.Replace(".", _formatter.Settings.DecimalSeparator).Replace('-', NumberFormatter.MinusGlyph);

    private CalcInputState BuildState()
    {
        DisplayNumber shown;
        if (_entry.Length > 0)
        {
            var negative = _entry.StartsWith('-');
            shown = new DisplayNumber(new[] { new FormattedRun(EntryText(_entry), negative, false) }, EntryText(_entry), negative);
        }
        else
        {
            shown = _result ?? _formatter.Format(0m);
        }

        return new CalcInputState(
            _echo,
            shown,
            _error,
            _itemCount,
            _formatter.Format(_grandTotal),
            _itemCount > 0,
            _angleMode,
            _formatter.Settings.Mode,
            _formatter.Settings.FixDigits);
    }
}
