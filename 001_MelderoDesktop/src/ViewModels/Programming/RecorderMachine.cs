/*
 * Turns calculator key commands into an entry line of Church source kept as a token list, and
 * hands finished lines and statement keys to the RecorderViewModel that owns it. Each Execute
 * edits the tokens and ends in Raise, which rebuilds State, fires Changed and has the recorder
 * redraw its echo. EXE commits the joined text and keeps it as the last expression for Ans and
 * TakeExpression.
 */
using Meldero.Desktop.Input;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Display;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// The Programming keypad's command sink: keys build the expression of the entry line as Church
/// text; EXE hands it to the recorder as a calculation step, and the statement keys (PROMPT,
/// DISPLAY, PRINT, STO, RCL, LBL) open the recorder's pending entry.
/// </summary>
public sealed class RecorderMachine : ICalculatorInput
{
    private readonly RecorderViewModel _recorder;
    /// <summary>
    /// Their texts join with no separator into Expression, so operator tokens carry their own
    /// spaces.
    /// </summary>
    private readonly List<EchoToken> _tokens = new();
    /// <summary>
    /// Set only by EXE; AllClear and Backspace leave it as it is.
    /// </summary>
    private string _lastExpression = string.Empty;

    public RecorderMachine(RecorderViewModel recorder)
    {
        _recorder = recorder;
        State = BuildState();
    }

    public CalcInputState State { get; private set; }

    public event EventHandler<CalcInputChanged>? Changed;

    /// <summary>The entry line as Church source.</summary>
    public string Expression => string.Concat(_tokens.Select(t => t.Text));

    public IReadOnlyList<EchoToken> Tokens => _tokens;

    public void Execute(CalcCommand command)
    {
        switch (command)
        {
            case CalcCommand.Digit d:
                Append(d.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), EchoTokenKind.Number);
                break;
            case CalcCommand.DecimalPoint:
                Append(".", EchoTokenKind.Number);
                break;
            case CalcCommand.Negate:
                Append("-", EchoTokenKind.Operator);
                break;
            case CalcCommand.Operator o:
                Append(o.Kind switch
                {
                    OperatorKind.Add => " + ",
                    OperatorKind.Subtract => " - ",
                    OperatorKind.Multiply => " * ",
                    _ => " / ",
                }, EchoTokenKind.Operator);
                break;
            case CalcCommand.Paren p:
                // With no explicit side, a paren opens when nothing is open, the line is empty, or
                // it follows an operator or an opening paren; otherwise it closes one. For
                // example, after "(2 + 3" the paren key closes, giving "(2 + 3)", while after "(2
                // + " it opens another.
                var open = p.Side == ParenSide.Open || (p.Side == ParenSide.None && (OpenParens == 0 || _tokens.Count == 0
                    || _tokens[^1].Kind == EchoTokenKind.Operator || _tokens[^1].Text.EndsWith('(')));
                Append(open ? "(" : ")", EchoTokenKind.Paren);
                break;
            case CalcCommand.Square:
                Append("^2", EchoTokenKind.Operator);
                break;
            case CalcCommand.Template t:
                Append(t.Kind switch
                {
                    TemplateKind.Fraction => " / ",
                    TemplateKind.Power => "^",
                    _ => "sqrt(",
                }, t.Kind == TemplateKind.Root ? EchoTokenKind.Function : EchoTokenKind.Operator);
                break;
            case CalcCommand.Ans:
                // Before the first EXE, Ans does nothing; after it, the expression comes in
                // parentheses, so " * " then Ans on 2 + 3 gives " * (2 + 3)" with its grouping
                // kept.
                if (_lastExpression.Length > 0)
                    Append("(" + _lastExpression + ")", EchoTokenKind.Number);
                break;
            case CalcCommand.Recall:
                _recorder.OpenPending(RecorderPendingKind.Recall);
                break;
            case CalcCommand.Function f:
                // A function whose name matches a pending kind, in any case, is a statement key
                // and opens the recorder's entry instead of adding text; exp10 right after a
                // number becomes a multiplication, so "6" then exp10 reads "6 * exp10(".
                if (Enum.TryParse<RecorderPendingKind>(f.Name, ignoreCase: true, out var statement))
                    _recorder.OpenPending(statement);
                else if (f.Name == "exp10" && _tokens.Count > 0 && _tokens[^1].Kind == EchoTokenKind.Number)
                    Append(" * exp10(", EchoTokenKind.Function);
                else
                    Append(f.Name + "(", EchoTokenKind.Function);
                break;
            case CalcCommand.Equal:
                // Unclosed parentheses are closed before committing, so "sqrt(2" is committed as
                // "sqrt(2)".
                while (OpenParens > 0)
                    Append(")", EchoTokenKind.Paren);
                if (_tokens.Count > 0)
                {
                    // EXE on an empty line commits nothing but still raises.
                    _lastExpression = Expression;
                    _recorder.CommitCalculation(_lastExpression);
                    _tokens.Clear();
                }
                break;
            case CalcCommand.Backspace:
                if (_tokens.Count > 0)
                    _tokens.RemoveAt(_tokens.Count - 1);
                break;
            case CalcCommand.AllClear:
                _tokens.Clear();
                break;
        }
        Raise();
    }

    /// <summary>A variable named in the RCL entry joins the entry line.</summary>
    public void InsertVariable(string name)
    {
        Append(name, EchoTokenKind.Number);
        Raise();
    }

    /// <summary>Takes the entry line (or, when it is empty, the last calculation) for a statement.</summary>
    public string TakeExpression(out bool fromLastCalculation)
    {
        // An empty entry line means the statement reuses the last calculation, which the flag
        // reports; the entry line is cleared either way.
        fromLastCalculation = _tokens.Count == 0;
        var text = fromLastCalculation ? _lastExpression : Expression;
        _tokens.Clear();
        Raise();
        return text;
    }

    /// <summary>
    /// Net count of unclosed parentheses across all tokens: a token such as "sqrt(" counts as one
    /// open, and an Ans token "(2 + 3)" counts as zero.
    /// </summary>
    private int OpenParens => _tokens.Sum(t => t.Text.Count(c => c == '(') - t.Text.Count(c => c == ')'));

    private void Append(string text, EchoTokenKind kind)
    {
        // Digits of one number stay one token, so Backspace takes a whole number back.
        if (kind == EchoTokenKind.Number && text.Length == 1 && _tokens.Count > 0 && _tokens[^1].Kind == EchoTokenKind.Number
            && char.IsAsciiDigit(_tokens[^1].Text[^1]) | _tokens[^1].Text[^1] == '.')
            _tokens[^1] = _tokens[^1] with { Text = _tokens[^1].Text + text };
        else
            _tokens.Add(new EchoToken(text, kind));
    }

    private void Raise()
    {
        // State is rebuilt before Changed fires, so handlers read the new entry line; the recorder
        // is told last, so its echo matches Tokens.
        State = BuildState();
        Changed?.Invoke(this, new CalcInputChanged(State));
        _recorder.OnEntryChanged();
    }

    private CalcInputState BuildState()
    {
        var text = Expression;
        var shown = new DisplayNumber(new[] { new FormattedRun(text, false, false) }, text, false);
        return new CalcInputState(_tokens.ToList(), shown, string.Empty, 0, shown, false, AngleMode.Degrees, DisplayNumberMode.Norm, 0);
    }
}
