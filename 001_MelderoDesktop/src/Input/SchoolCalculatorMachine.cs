/*
 * Keys arrive through Execute, which clears the one-key modifiers, may restart the line from Ans,
 * and edits a tree of pieces: tokens, and figures whose slots are lists of pieces. The cursor is
 * the trio _slot, _pos and _frames, where _slot is _root or a slot of the figure whose frame is on
 * top of the stack. After every command, Report rebuilds State and Textbook and raises Changed. On
 * EXE, Source flattens the tree twice, once in the engine's linear syntax with a trailing "=" for
 * the decimal and once in exact syntax for the exact evaluator; Ans, its exact form and the count
 * are stored, and Evaluated is raised. Nodes walks the same tree to draw the display, placing a
 * caret node where the cursor stands.
 */
using System.Globalization;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Units;

namespace Meldero.Desktop.Input;

/// <summary>
/// School's textbook input machine: keys build a line of tokens and figures (fraction, root,
/// power) with a cursor that ◀▲▼▶ move through their slots; EXE evaluates the line through
/// <see cref="ICalcEvaluator"/> (so it lands on the tape) for the decimal and through
/// <see cref="SchoolExactEvaluator"/> for the exact form; S⇔D switches between them.
/// </summary>
public sealed class SchoolCalculatorMachine : ICalculatorInput
{
    // π and e from the engine's constants catalogue; its expressions do not resolve constant names.
    private static readonly string PiSource = ConstantsCatalog.All.First(c => c.Name == "pi").ValueText;
    /// <summary>
    /// First throws if either name is missing from the catalogue, so the type then fails while its
    /// static fields are being initialized.
    /// </summary>
    private static readonly string ESource = ConstantsCatalog.All.First(c => c.Name == "euler_e").ValueText;
    /// <summary>
    /// Used only by Opener, and only in radians mode, to scale trig arguments and inverse-trig
    /// results for the engine.
    /// </summary>
    private const string DegreesPerRadian = "57.295779513082320876798154814";
    private const string RadiansPerDegree = "0.0174532925199432957692369077";
    /// <summary>
    /// Ordinal sets: a function name must match exactly. Trig names get their argument converted,
    /// and InverseTrig names get their result converted.
    /// </summary>
    private static readonly HashSet<string> Trig = new(StringComparer.Ordinal) { "sin", "cos", "tan", "cot" };
    private static readonly HashSet<string> InverseTrig = new(StringComparer.Ordinal) { "asin", "acos", "atan" };

    private readonly ICalcEvaluator _evaluator;
    private readonly DisplayNumberFormatter _formatter;
    private readonly SchoolExactEvaluator _exact;

    /// <summary>
    /// _root is the whole line. _slot is the list the cursor is in, _pos is the insertion index in
    /// it (0 to _slot.Count), and _frames holds one frame per figure the cursor is inside,
    /// innermost on top.
    /// </summary>
    private List<Piece> _root = new();
    private List<Piece> _slot;
    private int _pos;
    private readonly Stack<Frame> _frames = new();

    /// <summary>
    /// _hasResult stays true from EXE until a key edits or restarts the line. While it is set,
    /// Insert starts a fresh line and navigation reopens the old one.
    /// </summary>
    private bool _hasResult;
    private DisplayNumber? _decimal;
    private ExactValue? _exactValue;
    private bool _showExact;
    private string _error = string.Empty;
    /// <summary>
    /// _ans is null until the first evaluation giving a decimal or big-integer value. Later errors
    /// leave it as it was.
    /// </summary>
    private decimal? _ans;
    private string? _ansExact;
    /// <summary>
    /// Counts successful evaluations only; it is passed to CalcInputState.
    /// </summary>
    private int _itemCount;
    /// <summary>
    /// Set by the Shift, Alpha and Third keys and cleared by whatever key comes next.
    /// </summary>
    private bool _shift;
    private bool _alpha;
    private bool _third;
    private AngleMode _angleMode;

    public SchoolCalculatorMachine(ICalcEvaluator evaluator, DisplayNumberFormatter formatter, SchoolExactEvaluator exact, AngleMode angleMode)
    {
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        _formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        _exact = exact ?? throw new ArgumentNullException(nameof(exact));
        _angleMode = angleMode;
        // The cursor starts at index 0 of an empty root line.
        _slot = _root;
        // Built here so State and Textbook have values before the first key.
        State = BuildState();
        Textbook = BuildTextbook();
    }

    public CalcInputState State { get; private set; }

    /// <summary>What the textbook display shows.</summary>
    public SchoolTextbookState Textbook { get; private set; }

    public event EventHandler<CalcInputChanged>? Changed;

    /// <summary>Raised after each EXE with the line and what it gave (the exact form, the decimal or the error).</summary>
    public event EventHandler<SchoolEvaluatedEventArgs>? Evaluated;

    /// <summary>How trig functions read and give angles; the annunciator shows it.</summary>
    public AngleMode AngleMode
    {
        get => _angleMode;
        set
        {
            // Opener reads _angleMode only at EXE, so a change affects later evaluations; Report
            // just redraws the annunciator.
            _angleMode = value;
            Report();
        }
    }

    public void Execute(CalcCommand command)
    {
        // A modifier lasts for one key.
        var (shift, alpha, third) = (_shift, _alpha, _third);
        // All three are cleared before the switch, so every command consumes them. A modifier key
        // sets its flag from the captured value, so pressing Shift twice leaves it off.
        _shift = _alpha = _third = false;
        // After a result, these keys apply to Ans: with 5 shown, pressing + gives the line "Ans+".
        if (_hasResult && command is CalcCommand.Operator or CalcCommand.Square or CalcCommand.Template { Kind: TemplateKind.Power }
            or CalcCommand.Function { Name: "factorial" })
            ContinueFromAns();
        // Commands with no case here, such as Ans before any value exists, change nothing, but
        // Report still runs.
        switch (command)
        {
            case CalcCommand.Shift:
                _shift = !shift;
                break;
            case CalcCommand.Alpha:
                _alpha = !alpha;
                break;
            case CalcCommand.Third:
                _third = !third;
                break;
            case CalcCommand.Digit d:
                Insert(new Token(d.Value.ToString(CultureInfo.InvariantCulture), EchoTokenKind.Number) { IsDigit = true });
                break;
            case CalcCommand.DecimalPoint:
                // The engine always gets "." while the display shows the formatter's separator,
                // for example a comma.
                Insert(new Token(".", EchoTokenKind.Number) { IsDigit = true, Text = _formatter.Settings.DecimalSeparator });
                break;
            case CalcCommand.Negate:
                // As an operator token, the minus never triggers the implied "*" in Source.
                Insert(new Token("-", EchoTokenKind.Operator) { Text = "−", IsOperator = true });
                break;
            case CalcCommand.Operator op:
                // Every kind other than Add, Subtract and Multiply becomes division.
                var (source, glyph) = op.Kind switch
                {
                    OperatorKind.Add => ("+", "+"),
                    OperatorKind.Subtract => ("-", "−"),
                    OperatorKind.Multiply => ("*", "×"),
                    _ => ("/", "÷"),
                };
                Insert(new Token(source, EchoTokenKind.Operator) { Text = glyph, IsOperator = true });
                break;
            case CalcCommand.Paren { Side: ParenSide.Open }:
                Insert(new Token("(", EchoTokenKind.Paren) { Opens = true });
                break;
            case CalcCommand.Paren { Side: ParenSide.Close }:
                Insert(new Token(")", EchoTokenKind.Paren) { Closes = true });
                break;
            case CalcCommand.Function f:
                InsertFunction(f.Name);
                break;
            case CalcCommand.Template t:
                InsertTemplate(t.Kind);
                break;
            case CalcCommand.Square:
                // Square opens a power, types 2 into its exponent at index 0, then moves Right.
                // That Right finds _pos equal to the slot's count, pops the frame, and, since a
                // power has a single slot, lands right after the figure.
                InsertTemplate(TemplateKind.Power);
                Insert(new Token("2", EchoTokenKind.Number) { IsDigit = true });
                Move(NavigateDirection.Right);
                break;
            // The guard skips Ans while no value exists. After a result the line restarts, so the
            // line holds Ans alone.
            case CalcCommand.Ans when _ans is not null:
                if (_hasResult)
                    StartNewLine();
                Insert(AnsToken());
                break;
            case CalcCommand.Navigate n:
                if (_hasResult)
                    ResumeEditing();
                Move(n.Direction);
                break;
            case CalcCommand.Backspace:
                // After a result, Backspace only reopens the line and deletes nothing.
                if (_hasResult)
                    ResumeEditing();
                else
                    Backspace();
                break;
            case CalcCommand.AllClear:
                StartNewLine();
                break;
            case CalcCommand.ToggleSD:
                // S⇔D only toggles when the exact result is not a whole number; otherwise the key
                // is ignored.
                if (_hasResult && _exactValue is not null && !_exactValue.IsInteger)
                    _showExact = !_showExact;
                break;
            case CalcCommand.Equal:
                Evaluate();
                break;
        }

        Report();
    }

    private void Report()
    {
        // Both views are rebuilt before Changed is raised, so handlers read the new values.
        State = BuildState();
        Textbook = BuildTextbook();
        Changed?.Invoke(this, new CalcInputChanged(State));
    }

    // ----- editing -----

    private void StartNewLine()
    {
        // A new list is used and the cursor is reset. Ans, its exact form and the count carry over
        // to the new line.
        _root = new List<Piece>();
        _slot = _root;
        _pos = 0;
        _frames.Clear();
        _hasResult = false;
        _decimal = null;
        _exactValue = null;
        _error = string.Empty;
    }

    /// <summary>After a result, an operator, x², xⁿ or x! carries on from Ans.</summary>
    private void ContinueFromAns()
    {
        // If no Ans exists yet, for example when every evaluation so far has failed, the line
        // simply starts empty.
        StartNewLine();
        if (_ans is not null)
            Insert(AnsToken());
    }

    /// <summary>After a result, the line is edited again with the cursor at its end.</summary>
    private void ResumeEditing()
    {
        _hasResult = false;
        _error = string.Empty;
        _slot = _root;
        // The previous pieces stay, and the cursor goes to the end of the root line, out of any
        // figure.
        _pos = _root.Count;
        _frames.Clear();
    }

    /// <summary>
    /// The engine sees the decimal in brackets, so an Ans of 2.5 becomes "(2.5)". The exact
    /// evaluator gets the bracketed ExactSource text, or "ans" when there was no exact value.
    /// Callers use this only once _ans has a value.
    /// </summary>
    private Token AnsToken() => new("(" + _ans!.Value.ToString(CultureInfo.InvariantCulture) + ")", EchoTokenKind.Number)
    {
        Text = "Ans",
        Exact = _ansExact ?? "ans",
    };

    private void Insert(Piece piece)
    {
        // Typing after a result begins a fresh line rather than appending to the old one.
        if (_hasResult)
            StartNewLine();
        _slot.Insert(_pos++, piece);
    }

    private void InsertFunction(string name)
    {
        switch (name)
        {
            case "pi":
                // The engine gets the catalogue's value text, the exact evaluator gets the name,
                // and the display gets the symbol.
                Insert(new Token(PiSource, EchoTokenKind.Number) { Text = "π", Exact = "pi" });
                return;
            case "e":
                Insert(new Token(ESource, EchoTokenKind.Number) { Text = "e", Exact = "e" });
                return;
            // With "12" just before the cursor, the digits are removed and replaced by one token,
            // "factorial(12)" shown as "12!". When no digits precede the cursor, the when clause
            // has removed nothing and the next case runs.
            case "factorial" when TakeTrailingNumber() is { } number:
                Insert(new Token("factorial(" + number + ")", EchoTokenKind.Number) { Text = number + "!" });
                return;
            // If no operand precedes the cursor either, neither case matches, and the code below
            // inserts an ordinary "fact(" bracket.
            case "factorial" when TakeTrailingOperand() is { } operand:
                // A figure is shown in brackets: 2^(2)! would read as 2 to the power 2!.
                var shown = SchoolEchoNode.ToText(Nodes(operand, caret: false));
                Insert(new Token("factorial(" + Source(operand, exact: false) + ")", EchoTokenKind.Number)
                    { Text = (operand.Any(p => p is Figure) ? "(" + shown + ")" : shown) + "!", Exact = "factorial(" + Source(operand, exact: true) + ")" });
                return;
            case "exp10":
                // For example 3 EXP 4 becomes "3*10^(4)", with the cursor left in the empty
                // exponent.
                Insert(new Token("*10", EchoTokenKind.Operator) { Text = "×10", IsOperator = true });
                InsertTemplate(TemplateKind.Power);
                return;
        }
        var text = name switch
        {
            "asin" => "sin⁻¹",
            "acos" => "cos⁻¹",
            "atan" => "tan⁻¹",
            "factorial" => "fact",
            _ => name,
        };
        // Function is recorded so Opener can recognize trig when the line is flattened. Opens
        // makes the matching ")" or the slot's end close it.
        Insert(new Token(name + "(", EchoTokenKind.Function) { Text = text + "(", Opens = true, Function = name });
    }

    /// <summary>Removes the digits just before the cursor and returns them, or null when there are none.</summary>
    private string? TakeTrailingNumber()
    {
        // A result's line is not taken apart; the fraction then starts empty.
        if (_hasResult)
            return null;
        var start = DigitsStart(_pos);
        if (start == _pos)
            return null;
        // Every piece in this range is a digit token, including the point, because DigitsStart
        // stops at anything else.
        var number = string.Concat(_slot.Skip(start).Take(_pos - start).Cast<Token>().Select(t => t.Source));
        _slot.RemoveRange(start, _pos - start);
        _pos = start;
        return number;
    }

    /// <summary>Removes the bracket, the constant (π, Ans, 3!) or the figure (a power with its base) just before the cursor and returns it, or null when there is none.</summary>
    private List<Piece>? TakeTrailingOperand()
    {
        // A start of -1 means nothing usable ends at the cursor.
        var start = OperandStart(_pos);
        if (start < 0)
            return null;
        var operand = _slot.GetRange(start, _pos - start);
        _slot.RemoveRange(start, _pos - start);
        _pos = start;
        return operand;
    }

    /// <summary>Where the digits that end at <paramref name="end"/> of the slot start: <paramref name="end"/> itself when there are none.</summary>
    private int DigitsStart(int end)
    {
        // The decimal point token has IsDigit set, so "2.5" counts as one run.
        while (end > 0 && _slot[end - 1] is Token { IsDigit: true })
            end--;
        return end;
    }

    /// <summary>Where the operand that ends at <paramref name="end"/> of the slot starts, or -1 when none ends there.</summary>
    private int OperandStart(int end)
    {
        switch (end > 0 ? _slot[end - 1] : null)
        {
            // A power belongs with its base: for [2, power] with end 2 this recurses to
            // DigitsStart(1), which is 0, so both pieces are taken. A power with no base gives -1.
            case Figure { Kind: TemplateKind.Power }:
                return OperandStart(end - 1);
            // A fraction or root is a whole operand by itself.
            case Figure:
                return end - 1;
            case Token { IsDigit: true }:
                return DigitsStart(end);
            // This case covers a closing bracket or a constant such as π, Ans or a factorial
            // token. A constant leaves depth at 0 and stops at once, giving end - 1. For [sin(, 3,
            // )] with end 3, depth goes 1, 1, then 0 at index 0, so the function's opener is taken
            // too. An unmatched ")" runs past the start and returns -1.
            case Token { IsOperator: false, Opens: false }:
                var start = end - 1;
                for (var depth = 0; start >= 0; start--)
                {
                    depth += _slot[start] is Token { Closes: true } ? 1 : _slot[start] is Token { Opens: true } ? -1 : 0;
                    if (depth == 0)
                        break;
                }
                return start;
            // An operator, an open bracket or an empty prefix has no operand.
            default:
                return -1;
        }
    }

    private void InsertTemplate(TemplateKind kind)
    {
        switch (kind)
        {
            case TemplateKind.Fraction:
            {
                // A number just typed becomes the numerator and the cursor goes to the denominator.
                var numerator = TakeTrailingNumber();
                var fraction = new Figure(kind, 2);
                Insert(fraction);
                if (numerator is not null)
                {
                    fraction.Slots[0].AddRange(numerator.Select(c => (Piece)new Token(c.ToString(), EchoTokenKind.Number)
                        { IsDigit = true, Text = c == '.' ? _formatter.Settings.DecimalSeparator : c.ToString() }));
                    // After Insert, the figure sits at _pos - 1, which is where Enter expects it.
                    Enter(fraction, 1, atEnd: false);
                }
                else
                {
                    Enter(fraction, 0, atEnd: false);
                }
                return;
            }
            case TemplateKind.Root or TemplateKind.Power:
            {
                // Root and power have one slot, and typing starts inside it.
                var figure = new Figure(kind, 1);
                Insert(figure);
                Enter(figure, 0, atEnd: false);
                return;
            }
            default:
            {
                // ∫, d/dx and Σ open the engine's function of that name.
                var (name, text) = kind switch
                {
                    TemplateKind.Integral => ("integrate", "∫"),
                    TemplateKind.Diff => ("diff", "d/dx"),
                    _ => ("sum", "Σ"),
                };
                // The engine function is closed by a ")" key, or otherwise at the end of its slot
                // in Source.
                Insert(new Token(name + "(", EchoTokenKind.Function) { Text = text + "(", Opens = true, Function = name });
                return;
            }
        }
    }

    /// <summary>Puts the cursor into a slot of a figure that sits at <c>_pos - 1</c> or <c>_pos</c> of the current slot.</summary>
    private void Enter(Figure figure, int slot, bool atEnd)
    {
        // The cursor's index in the parent is not saved; leaving finds it again with IndexOf on
        // the figure's reference.
        _frames.Push(new Frame(figure, slot, _slot));
        _slot = figure.Slots[slot];
        _pos = atEnd ? _slot.Count : 0;
    }

    private void Move(NavigateDirection direction)
    {
        switch (direction)
        {
            // Inside a slot, Right steps over a token, or enters the first slot of a figure in
            // front of the cursor.
            case NavigateDirection.Right when _pos < _slot.Count:
                if (_slot[_pos] is Figure next)
                    Enter(next, 0, atEnd: false);
                else
                    _pos++;
                break;
            // At a slot's end, Right goes to the figure's next slot (numerator to denominator), or
            // out to just after the figure.
            case NavigateDirection.Right when _frames.Count > 0:
            {
                var frame = _frames.Pop();
                if (frame.Slot + 1 < frame.Figure.Slots.Length)
                {
                    _slot = frame.Parent;
                    Enter(frame.Figure, frame.Slot + 1, atEnd: false);
                }
                else
                {
                    _slot = frame.Parent;
                    _pos = _slot.IndexOf(frame.Figure) + 1;
                }
                break;
            }
            // Left over a figure enters its last slot at the end, so the cursor goes back through
            // the denominator before the numerator.
            case NavigateDirection.Left when _pos > 0:
                if (_slot[_pos - 1] is Figure previous)
                {
                    _pos--;
                    Enter(previous, previous.Slots.Length - 1, atEnd: true);
                }
                else
                {
                    _pos--;
                }
                break;
            // At a slot's start, Left goes to the end of the previous slot, or out to just before
            // the figure.
            case NavigateDirection.Left when _frames.Count > 0:
            {
                var frame = _frames.Pop();
                _slot = frame.Parent;
                if (frame.Slot > 0)
                {
                    Enter(frame.Figure, frame.Slot - 1, atEnd: true);
                }
                else
                {
                    _pos = _slot.IndexOf(frame.Figure);
                }
                break;
            }
            // Up and Down only switch between a fraction's slots in the innermost figure: Down
            // from slot 0 targets 1. Any other target, or a root or power, leaves the cursor where
            // it is.
            case NavigateDirection.Down or NavigateDirection.Up when _frames.Count > 0:
            {
                var frame = _frames.Peek();
                var target = direction == NavigateDirection.Down ? frame.Slot + 1 : frame.Slot - 1;
                if (frame.Figure.Kind == TemplateKind.Fraction && target is 0 or 1)
                {
                    _frames.Pop();
                    _slot = frame.Parent;
                    Enter(frame.Figure, target, atEnd: true);
                }
                break;
            }
        }
    }

    private void Backspace()
    {
        if (_pos > 0)
        {
            // Removing a figure removes everything in its slots with it.
            _slot.RemoveAt(--_pos);
        }
        else if (_frames.Count > 0)
        {
            // At the start of a slot, the cursor steps out before its figure.
            var frame = _frames.Pop();
            _slot = frame.Parent;
            _pos = _slot.IndexOf(frame.Figure);
        }
    }

    // ----- evaluating -----

    private void Evaluate()
    {
        // An empty line makes EXE do nothing: no evaluation, no event, and nothing changes.
        if (_root.Count == 0)
            return;
        // The input is captured without a caret, before the cursor is parked.
        var input = Nodes(_root, caret: false);
        // The decimal source always ends in "=": the keys 1 + 2 are sent as "1+2=".
        var outcome = _evaluator.Evaluate(Source(_root, exact: false) + "=");
        _hasResult = true;
        // The cursor is parked at the end of the root line, where navigation or Backspace resumes
        // editing.
        _frames.Clear();
        _slot = _root;
        _pos = _root.Count;
        IReadOnlyList<SchoolEchoNode> result;
        // On failure the error text is the only result, and Ans and its exact form keep their
        // earlier values.
        if (!outcome.IsSuccess || outcome.Value is not { } value)
        {
            _decimal = null;
            _exactValue = null;
            _error = outcome.Error ?? string.Empty;
            result = [new SchoolEchoNode.Run(_error, EchoTokenKind.Operator)];
        }
        else
        {
            _error = string.Empty;
            _decimal = _formatter.Format(value);
            // The exact form is evaluated separately, in exact syntax and the current angle mode;
            // it may be null.
            _exactValue = _exact.TryEvaluate(Source(_root, exact: true), _angleMode);
            // The exact view opens by default only for a result that is not a whole number.
            _showExact = _exactValue is { IsInteger: false };
            // Only decimal and big-integer values update Ans; other kinds leave the previous Ans.
            if (value.Kind is ValueKind.Decimal or ValueKind.BigInteger)
                _ans = value.Kind == ValueKind.Decimal ? value.AsDecimal : (decimal)value.AsBigInteger;
            // A whole exact result is the truth the decimal only approximates (√2×√8 is 4, not 4.0000000001).
            if (_exactValue is { IsInteger: true } whole && whole.Rational.N <= (System.Numerics.BigInteger)decimal.MaxValue
                && whole.Rational.N >= (System.Numerics.BigInteger)decimal.MinValue)
            {
                // Within decimal range, a whole exact value replaces both Ans and the shown
                // decimal.
                _ans = (decimal)whole.Rational.N;
                _decimal = _formatter.Format(_ans.Value);
            }
            // An exact value of 1/2 plus 3/4 times √2 becomes "((1/2)+(3/4)*sqrt(2))", so a later
            // Ans keeps exactness.
            _ansExact = _exactValue is null ? null : "(" + ExactSource(_exactValue) + ")";
            _itemCount++;
            // The event's result is the exact nodes when those are shown, otherwise the decimal
            // text as one run.
            result = _showExact ? _exactValue!.ToEchoNodes() : [new SchoolEchoNode.Run(_decimal.Text, EchoTokenKind.Number)];
        }
        Evaluated?.Invoke(this, new SchoolEvaluatedEventArgs(input, result));
    }

    private static string ExactSource(ExactValue value)
    {
        // Each rational is written as a bracketed N/D; surd terms are joined to it with "+".
        static string Q(ExactRational q) => "(" + q.N.ToString(CultureInfo.InvariantCulture) + "/" + q.D.ToString(CultureInfo.InvariantCulture) + ")";
        return string.Join("+", new[] { Q(value.Rational) }
            .Concat(value.Surds.Select(s => Q(s.Value) + "*sqrt(" + s.Key.ToString(CultureInfo.InvariantCulture) + ")")));
    }

    /// <summary>
    /// The line in the engine's linear syntax (or, for <paramref name="exact"/>, in the exact
    /// evaluator's): figures become bracketed operations, open brackets close at the end of their
    /// slot, and a product written without a sign gets one.
    /// </summary>
    private string Source(List<Piece> slot, bool exact)
    {
        var text = new System.Text.StringBuilder();
        var closers = new Stack<string>();
        // last tracks what the previous piece was, for adding the implied "*".
        var last = Last.None;
        foreach (var piece in slot)
        {
            // A digit starts an operand only after a non-digit. Other tokens start one unless they
            // are operators or closers. Every figure but a power starts one, since a power
            // attaches to what precedes it.
            var startsOperand = piece switch
            {
                Token t => t.IsDigit ? last != Last.Digit : !t.IsOperator && !t.Closes,
                Figure f => f.Kind != TemplateKind.Power,
                _ => false,
            };
            // Adds the implied product: 2 then π gives "2*" before π's source, and 2 then "("
            // gives "2*(".
            if (startsOperand && last is Last.Digit or Last.Operand)
                text.Append('*');
            switch (piece)
            {
                case Token { Opens: true } t:
                    var (open, close) = Opener(t, exact);
                    text.Append(open);
                    closers.Push(close);
                    // After an opener, last is Operator, so "(" followed by 2 gets no "*".
                    last = Last.Operator;
                    break;
                case Token { Closes: true }:
                    // A ")" with no opener on the stack is still written as ")".
                    text.Append(closers.Count > 0 ? closers.Pop() : ")");
                    last = Last.Operand;
                    break;
                case Token t:
                    text.Append(exact && t.Exact is not null ? t.Exact : t.Source);
                    last = t.IsDigit ? Last.Digit : t.IsOperator ? Last.Operator : Last.Operand;
                    break;
                case Figure { Kind: TemplateKind.Fraction } f:
                    // A fraction becomes "((num)/(den))", with each slot flattened recursively.
                    text.Append("((").Append(Source(f.Slots[0], exact)).Append(")/(").Append(Source(f.Slots[1], exact)).Append("))");
                    last = Last.Operand;
                    break;
                case Figure { Kind: TemplateKind.Root } f:
                    text.Append("sqrt(").Append(Source(f.Slots[0], exact)).Append(')');
                    last = Last.Operand;
                    break;
                case Figure f:
                    // A power writes "^(exp)" straight after its base's text.
                    text.Append("^(").Append(Source(f.Slots[0], exact)).Append(')');
                    last = Last.Operand;
                    break;
            }
        }
        // Brackets left open close at the end of this slot, innermost first: "sin(30" becomes
        // "sin(30)".
        while (closers.Count > 0)
            text.Append(closers.Pop());
        return text.ToString();
    }

    /// <summary>A bracket or function opening; in radians the engine's degree trig gets its argument or result converted.</summary>
    private (string Open, string Close) Opener(Token token, bool exact)
    {
        // The exact form, plain brackets, and anything in degrees mode pass through with a single
        // ")".
        if (exact || token.Function is null || _angleMode != AngleMode.Radians)
            return (token.Source, ")");
        // In radians, sin(x) becomes "sin(" + DegreesPerRadian + "*(x))", which is why the closer
        // here is "))".
        if (Trig.Contains(token.Function))
            return (token.Function + "(" + DegreesPerRadian + "*(", "))");
        // An inverse function's result is scaled instead: asin(x) becomes "(" + RadiansPerDegree +
        // "*asin(x))".
        if (InverseTrig.Contains(token.Function))
            return ("(" + RadiansPerDegree + "*" + token.Function + "(", "))");
        return (token.Source, ")");
    }

    // ----- the display's view -----

    private IReadOnlyList<SchoolEchoNode> Nodes(List<Piece> slot, bool caret)
    {
        // Consecutive tokens of the same kind merge into one Run; each figure becomes its own
        // node.
        var nodes = new List<SchoolEchoNode>();
        var run = new System.Text.StringBuilder();
        var runKind = EchoTokenKind.Number;

        void Flush()
        {
            if (run.Length > 0)
                nodes.Add(new SchoolEchoNode.Run(run.ToString(), runKind));
            run.Clear();
        }

        for (var i = 0; i <= slot.Count; i++)
        {
            // The caret is drawn only in the list holding the cursor. Because the loop reaches
            // slot.Count, the caret can also appear at the end of the list.
            if (caret && ReferenceEquals(slot, _slot) && i == _pos)
            {
                Flush();
                nodes.Add(new SchoolEchoNode.Caret());
            }
            if (i == slot.Count)
                break;
            switch (slot[i])
            {
                case Token t:
                    if (run.Length > 0 && runKind != t.Kind)
                        Flush();
                    runKind = t.Kind;
                    run.Append(t.Text);
                    break;
                case Figure f:
                    Flush();
                    // Each slot is drawn through Slot, so empty slots show a box.
                    var slots = f.Slots.Select(s => Slot(s, caret)).ToArray();
                    nodes.Add(f.Kind switch
                    {
                        TemplateKind.Fraction => new SchoolEchoNode.Fraction(slots[0], slots[1]),
                        TemplateKind.Root => new SchoolEchoNode.Root(slots[0]),
                        _ => new SchoolEchoNode.Power(slots[0]),
                    });
                    break;
            }
        }
        Flush();
        return nodes;
    }

    /// <summary>An empty slot without the cursor shows a box to fill.</summary>
    private IReadOnlyList<SchoolEchoNode> Slot(List<Piece> slot, bool caret)
        => slot.Count == 0 && !(caret && ReferenceEquals(slot, _slot))
            ? [new SchoolEchoNode.Run("□", EchoTokenKind.Paren)]
            : Nodes(slot, caret);

    /// <summary>
    /// The caret is shown only while editing, and the decimal line shows the error whenever one is
    /// set.
    /// </summary>
    private SchoolTextbookState BuildTextbook() => new(
        Nodes(_root, caret: !_hasResult),
        !_hasResult,
        _hasResult,
        _error.Length > 0 ? _error : _decimal?.Text ?? string.Empty,
        _exactValue is { IsInteger: false } ? _exactValue.ToEchoNodes() : Array.Empty<SchoolEchoNode>(),
        _hasResult && _exactValue is { IsInteger: false },
        _showExact && _exactValue is { IsInteger: false },
        _error,
        _shift,
        _alpha,
        _third);

    /// <summary>
    /// Before any result, the decimal shown is a formatted 0; the echo token list is always empty
    /// here.
    /// </summary>
    private CalcInputState BuildState() => new(
        Array.Empty<EchoToken>(),
        _decimal ?? _formatter.Format(0m),
        _error,
        _itemCount,
        _formatter.Format(0m),
        false,
        _angleMode,
        _formatter.Settings.Mode,
        _formatter.Settings.FixDigits);

    /// <summary>
    /// None marks the start of a slot, so nothing that follows gets an implied "*".
    /// </summary>
    private enum Last { None, Digit, Operand, Operator }

    private abstract class Piece;

    /// <summary>A key's piece of the line: <see cref="Source"/> for the engine, <see cref="Text"/> as shown.</summary>
    private sealed class Token(string source, EchoTokenKind kind) : Piece
    {
        public string Source { get; } = source;
        public EchoTokenKind Kind { get; } = kind;
        public string Text { get; init; } = source;

        /// <summary>The exact evaluator's form, where it differs from <see cref="Source"/>.</summary>
        public string? Exact { get; init; }

        public bool IsDigit { get; init; }
        public bool IsOperator { get; init; }
        public bool Opens { get; init; }
        public bool Closes { get; init; }
        public string? Function { get; init; }
    }

    /// <summary>
    /// A fraction has two slots, numerator then denominator; roots and powers have one.
    /// </summary>
    private sealed class Figure(TemplateKind kind, int slots) : Piece
    {
        public TemplateKind Kind { get; } = kind;
        public List<Piece>[] Slots { get; } = Enumerable.Range(0, slots).Select(_ => new List<Piece>()).ToArray();
    }

    /// <summary>
    /// Slot is the index within Figure, and Parent is the list that holds Figure, restored when the
    /// cursor leaves.
    /// </summary>
    private sealed record Frame(Figure Figure, int Slot, List<Piece> Parent);
}

/// <summary>The textbook display's view of <see cref="SchoolCalculatorMachine"/>.</summary>
public sealed record SchoolTextbookState(
    IReadOnlyList<SchoolEchoNode> EchoNodes,
    bool IsEditing,
    bool HasResult,
    string DecimalText,
    IReadOnlyList<SchoolEchoNode> ExactNodes,
    bool HasExact,
    bool ShowExact,
    string ErrorText,
    bool Shift,
    bool Alpha,
    bool Third);

/// <summary>One evaluated line: its input and its result as textbook nodes.</summary>
public sealed class SchoolEvaluatedEventArgs(IReadOnlyList<SchoolEchoNode> input, IReadOnlyList<SchoolEchoNode> result) : EventArgs
{
    /// <summary>
    /// Input is the line drawn without a caret. Result is the error run, the exact nodes or the
    /// decimal run, as chosen in Evaluate.
    /// </summary>
    public IReadOnlyList<SchoolEchoNode> Input { get; } = input;
    public IReadOnlyList<SchoolEchoNode> Result { get; } = result;
}
