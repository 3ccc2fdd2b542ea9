using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Meldero.Desktop.ViewModels.Engineer;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Display;

namespace Meldero.Desktop.Input;

/// <summary>One stored name of the Engineer calculator and its value.</summary>
public sealed record EngineerVariable(string Name, decimal Value, string ValueText);

/// <summary>
/// The Engineer calculator: keys and typing compose one line of linear syntax; EXE evaluates it in
/// the tape session. Functions open their bracket, x!, nCr and nPr take the number before them,
/// ENG shows results in engineering notation and S⇔D switches a result to its exact form.
/// Results go to the history; Ans can be stored under a name.
/// </summary>
public sealed class EngineerCalculatorMachine : ICalculatorInput, System.ComponentModel.INotifyPropertyChanged, IDisposable
{
    private static readonly Regex TrailingOperand = new(@"(\d+(\.\d*)?|[A-Za-z_]\w*|Ans)$", RegexOptions.Compiled);
    private static readonly Regex AnsWord = new(@"\bAns\b", RegexOptions.Compiled);

    private readonly EngineerEvaluator _evaluator;
    private readonly DisplayNumberFormatter _formatter;
    private readonly SchoolExactEvaluator _exact;
    private string _input = string.Empty;
    private int _caret;
    private string _echo = string.Empty;
    private Value? _result;
    private ExactValue? _exactResult;
    private decimal? _ans;
    private string _error = string.Empty;
    private bool _engineering;
    private bool _exactShown;
    private int _itemCount;
    private int _historyCursor = -1;

    public EngineerCalculatorMachine(EngineerEvaluator evaluator, DisplayNumberFormatter formatter, SchoolExactEvaluator exact)
    {
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        _formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        _exact = exact ?? throw new ArgumentNullException(nameof(exact));
        State = BuildState();
    }

    public CalcInputState State { get; private set; }

    public event EventHandler<CalcInputChanged>? Changed;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<EngineerVariable> Variables { get; } = new();

    public ObservableCollection<EngineerHistoryEntry> History { get; } = new();

    public bool Engineering => _engineering;
    public bool ExactShown => _exactShown;
    public bool SecondActive { get; private set; }
    public bool ThirdActive { get; private set; }

    /// <summary>The line being composed, in linear syntax; typing edits it directly.</summary>
    public string Input
    {
        get => _input;
        set
        {
            if (_input == (value ?? string.Empty))
                return;
            _input = value ?? string.Empty;
            _caret = Math.Min(_caret, _input.Length);
            _error = string.Empty;
            // Typing moves the line box's caret itself, after its text.
            Raise(caret: false);
        }
    }

    /// <summary>Where keys write in the line: the line box's caret.</summary>
    public int Caret
    {
        get => _caret;
        set => _caret = Math.Clamp(value, 0, _input.Length);
    }

    /// <summary>The last result's text as shown, empty before the first result.</summary>
    public string ResultText => State.HasError ? string.Empty : State.DisplayValue.Text;

    public void Execute(CalcCommand command)
    {
        switch (command)
        {
            case CalcCommand.Digit d:
                Append(d.Value.ToString(CultureInfo.InvariantCulture));
                break;
            case CalcCommand.DecimalPoint:
                Append(".");
                break;
            case CalcCommand.Operator op:
                // An operator on an empty line carries on from the last result.
                if (_input.Length == 0 && _ans is not null)
                    Append("Ans");
                Append(op.Kind switch
                {
                    OperatorKind.Add => "+",
                    OperatorKind.Subtract => "-",
                    OperatorKind.Multiply => "*",
                    _ => "/",
                });
                break;
            case CalcCommand.Negate:
                Append("-");
                break;
            case CalcCommand.Ans:
                Append("Ans");
                break;
            case CalcCommand.Paren p:
                Append(p.Side == ParenSide.Close || (p.Side == ParenSide.None && OpenBrackets() > 0) ? ")" : "(");
                break;
            case CalcCommand.Square:
                Append("^2");
                break;
            case CalcCommand.Template t:
                Append(t.Kind switch
                {
                    TemplateKind.Fraction => "/",
                    TemplateKind.Root => "sqrt(",
                    TemplateKind.Power => "^",
                    TemplateKind.Integral => "integrate(",
                    TemplateKind.Diff => "diff(",
                    _ => "sum(",
                });
                break;
            case CalcCommand.Function f:
                ApplyFunction(f.Name);
                break;
            case CalcCommand.ToggleExactDec:
                _exactShown = !_exactShown;
                break;
            case CalcCommand.Second:
                SecondActive = !SecondActive;
                ThirdActive = false;
                break;
            case CalcCommand.Third:
                ThirdActive = !ThirdActive;
                SecondActive = false;
                break;
            case CalcCommand.Navigate n:
                Navigate(n.Direction);
                break;
            case CalcCommand.Backspace:
                _error = string.Empty;
                if (_caret > 0)
                    _input = _input.Remove(--_caret, 1);
                break;
            case CalcCommand.AllClear:
                _input = string.Empty;
                _caret = 0;
                _echo = string.Empty;
                _result = null;
                _error = string.Empty;
                break;
            case CalcCommand.Equal:
                Evaluate();
                break;
        }

        // A key other than a layer key uses up 2nd and 3rd.
        if (command is not (CalcCommand.Second or CalcCommand.Third))
            SecondActive = ThirdActive = false;
        Raise();
    }

    private void ApplyFunction(string name)
    {
        switch (name)
        {
            case "eng":
                _engineering = !_engineering;
                return;
            case "store":
                Append("->");
                return;
            case "pi" or "e" or "i":
                Append(name);
                return;
            case "factorial":
                WrapOperand("factorial(", ")");
                return;
            case "nCr" or "nPr":
                WrapOperand(name + "(", ",");
                return;
            default:
                Append(name + "(");
                return;
        }
    }

    /// <summary>Wraps the number before the cursor; with none, the function opens empty.</summary>
    private void WrapOperand(string head, string tail)
    {
        if (_input.Length == 0 && _ans is not null)
            Append("Ans");
        var before = _input[.._caret];
        var match = TrailingOperand.Match(before);
        var wrapped = match.Success
            ? before[..match.Index] + head + match.Value + tail
            : before + head;
        _input = wrapped + _input[_caret..];
        _caret = wrapped.Length;
        _error = string.Empty;
    }

    /// <summary>Writes at the caret and puts the caret after the text.</summary>
    private void Append(string text)
    {
        _error = string.Empty;
        _input = _input.Insert(_caret, text);
        _caret += text.Length;
    }

    private int OpenBrackets() => _input.Count(c => c == '(') - _input.Count(c => c == ')');

    private void Navigate(NavigateDirection direction)
    {
        // Left and right move the caret; up and down walk the history, and the line takes the
        // recalled expression.
        if (direction is NavigateDirection.Left or NavigateDirection.Right)
        {
            Caret = _caret + (direction == NavigateDirection.Left ? -1 : 1);
            return;
        }
        if (History.Count == 0)
            return;
        _historyCursor = direction == NavigateDirection.Up
            ? Math.Min(_historyCursor + 1, History.Count - 1)
            : Math.Max(_historyCursor - 1, 0);
        _input = History[History.Count - 1 - _historyCursor].Expression;
        _caret = _input.Length;
    }

    private void Evaluate()
    {
        var line = _input.Trim();
        if (line.Length == 0)
            return;
        // Brackets left open close at the end of the line.
        line += new string(')', Math.Max(0, OpenBrackets()));
        var source = _ans is { } ans ? AnsWord.Replace(line, "(" + ans.ToString(CultureInfo.InvariantCulture) + ")") : line;
        var outcome = _evaluator.Evaluate(source + "=");
        _echo = line;
        _historyCursor = -1;
        if (!outcome.IsSuccess || outcome.Value is not { } value)
        {
            _result = null;
            _error = outcome.Error ?? "Could not evaluate.";
            return;
        }

        _input = string.Empty;
        _caret = 0;
        _error = string.Empty;
        _result = value;
        _exactResult = _exact.TryEvaluate(source, _evaluator.AngleMode);
        _exactShown = false;
        if (value.Kind is ValueKind.Decimal or ValueKind.BigInteger)
            _ans = value.Kind == ValueKind.Decimal ? value.AsDecimal : (decimal)value.AsBigInteger;
        _itemCount++;
        History.Add(new EngineerHistoryEntry(line, Format(value).Text, value));
        // An assignment line (x -> name) also shows the name among the variables.
        var arrow = line.LastIndexOf("->", StringComparison.Ordinal);
        if (arrow >= 0 && _ans is { } stored)
            SetVariable(line[(arrow + 2)..].Trim(), stored);
    }

    /// <summary>Takes a history line back into the input.</summary>
    public void RecallHistory(EngineerHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        _input = entry.Expression;
        _caret = _input.Length;
        _error = string.Empty;
        Raise();
    }

    /// <summary>Stores the last answer under <paramref name="name"/> in the session, so later lines can use it.</summary>
    public void AssignVariable(string name)
    {
        if (_ans is not { } ans || string.IsNullOrWhiteSpace(name))
            return;
        var outcome = _evaluator.Evaluate(ans.ToString(CultureInfo.InvariantCulture) + "->" + name + "=");
        if (!outcome.IsSuccess)
        {
            _error = outcome.Error ?? string.Empty;
            Raise();
            return;
        }
        SetVariable(name, ans);
        Raise();
    }

    /// <summary>Inserts a stored name into the line.</summary>
    public void InsertName(string name)
    {
        Append(name);
        Raise();
    }

    private void SetVariable(string name, decimal value)
    {
        var row = new EngineerVariable(name, value, _formatter.Format(value).Text);
        var index = Variables.ToList().FindIndex(v => v.Name == name);
        if (index >= 0)
            Variables[index] = row;
        else
            Variables.Add(row);
    }

    /// <summary>A result as shown: the number format, engineering notation, or the exact form.</summary>
    private DisplayNumber Format(Value value)
    {
        if (_exactShown && ExactText(_exactResult) is { } exact)
            return new DisplayNumber(new[] { new FormattedRun(exact, false, false) }, exact, exact.StartsWith('−'));
        if (value.Kind == ValueKind.Decimal && _engineering && value.AsDecimal != 0m)
        {
            var (mantissa, exponent) = NumberFormatter.NormaliseToEng(Math.Abs(value.AsDecimal));
            var negative = value.AsDecimal < 0;
            mantissa = Math.Round(mantissa, 9);
            if (mantissa >= 1000m)
                (mantissa, exponent) = (mantissa / 1000m, exponent + 3);
            var head = (negative ? NumberFormatter.MinusGlyph.ToString() : string.Empty)
                + mantissa.ToString("0.#########", CultureInfo.InvariantCulture).Replace(".", _formatter.Settings.DecimalSeparator)
                + "×10";
            var exp = exponent.ToString(CultureInfo.InvariantCulture);
            var runs = new[] { new FormattedRun(head, negative, true), new FormattedRun(exp, false, false) };
            return new DisplayNumber(runs, head + "^" + exp, negative);
        }
        return _formatter.Format(value);
    }

    /// <summary>The exact form as one line: p/q for a rational, the textbook figures' text for a surd.</summary>
    private static string? ExactText(ExactValue? exact) => exact switch
    {
        null => null,
        { IsRational: true } => (exact.Rational.N.Sign < 0 ? "−" : string.Empty) + System.Numerics.BigInteger.Abs(exact.Rational.N)
            + (exact.Rational.D.IsOne ? string.Empty : "/" + exact.Rational.D),
        _ => SchoolEchoNode.ToText(exact.ToEchoNodes()).Replace('-', '−'),
    };

    private void Raise(bool caret = true)
    {
        State = BuildState();
        Changed?.Invoke(this, new CalcInputChanged(State));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Input)));
        if (caret)
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Caret)));
    }

    private CalcInputState BuildState()
    {
        var echo = _input.Length > 0 ? _input : _echo.Length > 0 ? _echo + " =" : string.Empty;
        var tokens = echo.Length == 0 ? Array.Empty<EchoToken>() : new[] { new EchoToken(echo, EchoTokenKind.Number) };
        return new CalcInputState(
            tokens,
            _result is { } value ? Format(value) : _formatter.Format(0m),
            _error,
            _itemCount,
            _formatter.Format(0m),
            false,
            _evaluator.AngleMode,
            _formatter.Settings.Mode,
            _formatter.Settings.FixDigits,
            Variables.Count > 0);
    }

    public void Dispose()
    {
        Variables.Clear();
        History.Clear();
    }
}
