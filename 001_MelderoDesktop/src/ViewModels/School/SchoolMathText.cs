/*
 * Turns a typed school maths line into Leibniz IR and, where it fits, into an exact polynomial.
 * TrySplit cuts an equation or inequality into two sides. Parse runs a side through the private
 * Reader, which normalises textbook signs, splits the text into tokens and parses them by
 * recursive descent with implicit multiplication. Difference forms left − right, and ToPolynomial
 * folds that tree into a SchoolPolynomial with rational coefficients or gives null. Bind turns the
 * same tree into a numeric function, building a new evaluator and run context on every call. Both
 * Format overloads write the minus as −.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Numeric;
using Meldero.Engine.Leibniz.Units;

namespace Meldero.Desktop.ViewModels.School;

/// <summary>
/// What the School surfaces read from a typed line: the textbook form (2x + 3y, x², −, ×, ÷, √, |x|,
/// π, cos x) as Leibniz IR, its exact polynomial where it is one, and a numeric function through the
/// engine's <see cref="CallableBridge"/>.
/// </summary>
public static class SchoolMathText
{
    /// <summary>
    /// Order matters to SplitWord, which takes the first entry the word starts with: "asin" comes
    /// before "sin", so "asin" is not read as a·sin.
    /// </summary>
    private static readonly string[] Functions = ["sqrt", "asin", "acos", "atan", "sin", "cos", "tan", "abs", "exp", "ln", "log"];
    /// <summary>
    /// The list order decides which sign is found, not the position in the text. Two-character
    /// signs are tried before '&lt;' and '&gt;', so "x&lt;=3" splits at "&lt;=" and not at '&lt;'.
    /// '=' is tried last.
    /// </summary>
    private static readonly string[] Relations = ["<=", ">=", "≤", "≥", "<", ">", "="];

    /// <summary>Splits "left op right" at its first relation sign; false when there is none.</summary>
    public static bool TrySplit(string text, out string left, out string relation, out string right)
    {
        foreach (var rel in Relations)
        {
            var at = text.IndexOf(rel, StringComparison.Ordinal);
            if (at < 0)
                continue;
            left = text[..at];
            right = text[(at + rel.Length)..];
            // Both ASCII pairs come back as the single signs ≤ and ≥, so callers compare against
            // one form only.
            relation = rel switch { "<=" => "≤", ">=" => "≥", _ => rel };
            return true;
        }
        left = text;
        relation = string.Empty;
        right = string.Empty;
        return false;
    }

    /// <summary>Reads one expression; a FormatException says where it does not parse.</summary>
    public static IrExpression Parse(string text) => new Reader(text).ReadAll();

    /// <summary>left − right of an equation or inequality.</summary>
    public static IrExpression Difference(IrExpression left, IrExpression right)
        => new BinaryOperator { Op = "-", Left = left, Right = right };

    /// <summary>The expression as a function of one variable, evaluated by the engine.</summary>
    public static Func<double, double> Bind(IrExpression expression, string variable)
        => new CallableBridge(new ExpressionEvaluator(new FunctionDispatcher()),
            new RunContext(new NumericFunctionRegistry(), new UnitRegistry())).BindScalar(expression, variable);

    /// <summary>The exact polynomial, or null when the expression is not one (a function, a division by a variable).</summary>
    public static SchoolPolynomial? ToPolynomial(IrExpression e)
    {
        switch (e)
        {
            case NumberLiteral n:
                return SchoolPolynomial.Constant(Exact(n.Value));
            case VariableReference v:
                return SchoolPolynomial.Variable(v.Name);
            case UnaryOperator { Op: "-" } u:
                // A negation scales by −1. A null operand (not a polynomial) passes through as
                // null.
                return ToPolynomial(u.Operand)?.Scale(BigRational.MinusOne);
            case BinaryOperator b:
                var l = ToPolynomial(b.Left);
                var r = ToPolynomial(b.Right);
                if (l is null || r is null)
                    return null;
                switch (b.Op)
                {
                    case "+": return l.Add(r);
                    case "-": return l.Add(r.Scale(BigRational.MinusOne));
                    case "*": return l.Multiply(r);
                    // Division is kept only by a non-zero constant. For example, (x+2)/4 becomes
                    // (1/4)x + 1/2, while x/y or a division by zero gives null.
                    case "/": return r.IsConstant && r.ConstantTerm.Sign != 0 ? l.Scale(BigRational.Invert(r.ConstantTerm)) : null;
                    case "^":
                        // The exponent must be a whole constant from 0 to 12. For example, (x+1)^2
                        // starts from 1 and multiplies by x+1 twice, giving x² + 2x + 1. Negative,
                        // fractional or variable exponents give null.
                        if (!r.IsConstant || !r.ConstantTerm.Denominator.IsOne || r.ConstantTerm.Sign < 0 || r.ConstantTerm.Numerator > 12)
                            return null;
                        var p = SchoolPolynomial.Constant(BigRational.One);
                        for (var i = 0; i < (int)r.ConstantTerm.Numerator; i++)
                            p = p.Multiply(l);
                        return p;
                }
                return null;
            default:
                // Function calls such as sqrt or abs land here, so any expression that contains
                // one is not a polynomial.
                return null;
        }
    }

    /// <summary>A typed decimal ("2.5") as the exact rational 5/2.</summary>
    public static BigRational Exact(string text)
    {
        // For example, "2.5" becomes 25 over 10^(3−2−1) = 10. A lone "." leaves no digits and is
        // read as 0 over 1.
        var dot = text.IndexOf('.');
        if (dot < 0)
            return new BigRational(BigInteger.Parse(text, CultureInfo.InvariantCulture));
        var digits = text.Remove(dot, 1);
        return new BigRational(BigInteger.Parse(digits.Length == 0 ? "0" : digits, CultureInfo.InvariantCulture),
            BigInteger.Pow(10, text.Length - dot - 1));
    }

    /// <summary>A plain decimal text of a rational: whole numbers without decimals, else up to <paramref name="places"/>.</summary>
    public static string Format(decimal value, int places = 10)
    {
        // The pattern shows at most ten decimals whatever places is, and it drops trailing zeros.
        // For example, 2.50 gives "2.5" and 3.0 gives "3".
        var text = Math.Round(value, places).ToString("0.##########", CultureInfo.InvariantCulture);
        // A rounded negative zero shows as "0". Any other minus becomes the typographic −.
        return text == "-0" ? "0" : text.Replace('-', '−');
    }

    /// <summary>A rational as a textbook fraction ("−3/4") or whole number.</summary>
    public static string Format(BigRational value)
        => (value.Denominator.IsOne ? value.Numerator.ToString() : $"{value.Numerator}/{value.Denominator}").Replace('-', '−');

    private sealed class Reader
    {
        private readonly List<string> _tokens = new();
        private int _i;
        private int _absDepth;

        public Reader(string text)
        {
            // Textbook signs are mapped to the ASCII operators the parser knows, and ² and ³
            // become ^2 and ^3, so "x²" is tokenised as x ^ 2.
            var s = text.Replace('−', '-').Replace('×', '*').Replace('·', '*').Replace('÷', '/')
                .Replace("²", "^2").Replace("³", "^3");
            var i = 0;
            while (i < s.Length)
            {
                var c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                // Digits and dots form one token with no check here, so "1.2.3" stays one token.
                // ReadPrimary then rejects it as not a number.
                if (char.IsDigit(c) || c == '.')
                {
                    var start = i;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    _tokens.Add(s[start..i]);
                    continue;
                }
                // A word runs over letters, digits and underscores, so "2xy" gives the number 2
                // and then the word "xy" for SplitWord.
                if (char.IsLetter(c))
                {
                    var start = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                    SplitWord(s[start..i]);
                    continue;
                }
                // Any character outside this set, and outside the digits, letters and whitespace
                // handled above, stops the parse with a FormatException.
                if ("+-*/^()|,√π".IndexOf(c) < 0)
                    throw new FormatException($"'{c}' is not part of an expression.");
                _tokens.Add(c.ToString());
                i++;
            }
        }

        /// <summary>"2xy" reads as 2·x·y and "cosx" as cos x; a name with an underscore (a_prev) stays whole.</summary>
        private void SplitWord(string word)
        {
            var i = 0;
            while (i < word.Length)
            {
                var rest = word[i..];
                // Digits inside a word become their own number token. For example, "x2" yields x
                // and then 2, which the parser multiplies.
                if (char.IsDigit(rest[0]))
                {
                    var n = 0;
                    while (n < rest.Length && char.IsDigit(rest[n])) n++;
                    _tokens.Add(rest[..n]);
                    i += n;
                    continue;
                }
                // From the first position whose remainder holds an underscore, the rest of the
                // word is one name.
                if (rest.Contains('_'))
                {
                    _tokens.Add(rest);
                    return;
                }
                // Function names match case-insensitively and are stored lower-case. A word only
                // has to start with one, so "cost" reads as cos t.
                var fn = Functions.FirstOrDefault(f => rest.StartsWith(f, StringComparison.OrdinalIgnoreCase));
                if (fn is not null) { _tokens.Add(fn); i += fn.Length; continue; }
                if (rest.StartsWith("pi", StringComparison.OrdinalIgnoreCase)) { _tokens.Add("π"); i += 2; continue; }
                // Any other letter is a one-letter variable, so "xy" is x·y.
                _tokens.Add(rest[0].ToString());
                i++;
            }
        }

        private string? Peek => _i < _tokens.Count ? _tokens[_i] : null;

        public IrExpression ReadAll()
        {
            if (_tokens.Count == 0)
                throw new FormatException("The expression is empty.");
            // ReadAll requires every token to be used up, so trailing tokens such as a stray ')'
            // raise a FormatException.
            var e = ReadSum();
            if (Peek is not null)
                throw new FormatException($"Unexpected '{Peek}'.");
            return e;
        }

        private IrExpression ReadSum()
        {
            var left = ReadProduct();
            while (Peek is "+" or "-")
            {
                var op = _tokens[_i++];
                left = new BinaryOperator { Op = op, Left = left, Right = ReadProduct() };
            }
            return left;
        }

        private IrExpression ReadProduct()
        {
            var left = ReadUnary();
            while (true)
            {
                // Precedence runs from sum, through product and unary sign, to power and primary.
                // For example, "−x^2" is −(x^2), because the sign is read before the power.
                if (Peek is "*" or "/")
                {
                    var op = _tokens[_i++];
                    left = new BinaryOperator { Op = op, Left = left, Right = ReadUnary() };
                }
                else if (StartsOperand())
                    left = new BinaryOperator { Op = "*", Left = left, Right = ReadPower() };
                else
                    return left;
            }
        }

        /// <summary>A factor follows with no sign between (2x, 3(x+1), x cos x); a bar opens only outside |…|.</summary>
        private bool StartsOperand()
            => Peek is { } t && (char.IsLetterOrDigit(t[0]) || t is "(" or "√" or "π" || (t == "|" && _absDepth == 0));

        private IrExpression ReadUnary()
        {
            if (Peek == "-") { _i++; return new UnaryOperator { Op = "-", Operand = ReadUnary() }; }
            if (Peek == "+") { _i++; return ReadUnary(); }
            return ReadPower();
        }

        private IrExpression ReadPower()
        {
            var b = ReadPrimary();
            if (Peek != "^")
                return b;
            _i++;
            // The exponent is read through ReadUnary, so powers group to the right and may be
            // signed. For example, 2^3^2 is 2^(3^2), and x^−1 parses.
            return new BinaryOperator { Op = "^", Left = b, Right = ReadUnary() };
        }

        private IrExpression ReadPrimary()
        {
            var t = Peek ?? throw new FormatException("The expression ends too early.");
            _i++;
            if (char.IsDigit(t[0]) || t[0] == '.')
            {
                if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
                    throw new FormatException($"'{t}' is not a number.");
                return new NumberLiteral { Value = t };
            }
            if (t == "π")
                return new NumberLiteral { Value = "3.14159265358979323846" };
            if (t == "(")
            {
                var inner = ReadSum();
                Expect(")");
                return inner;
            }
            if (t == "|")
            {
                // The depth rises only while the bar's contents are read, which is what lets
                // StartsOperand tell a closing bar from an opening one.
                _absDepth++;
                var inner = ReadSum();
                Expect("|");
                _absDepth--;
                return Call("abs", inner);
            }
            if (t == "√")
                return Call("sqrt", ReadPower());
            // A function or √ takes a single power as its argument, so "√x+1" is √x + 1 and "sin
            // x^2" is sin(x^2).
            if (Functions.Contains(t))
                return Call(t == "log" ? "log" : t, ReadPower());
            if (char.IsLetter(t[0]))
                return new VariableReference { Name = t };
            throw new FormatException($"Unexpected '{t}'.");
        }

        private void Expect(string token)
        {
            if (Peek != token)
                throw new FormatException($"'{token}' is missing.");
            _i++;
        }

        private static IrExpression Call(string name, IrExpression arg) => new FunctionCall { Name = name, Args = [arg] };
    }
}

/// <summary>An exact polynomial in any variables: monomial (variable powers) → rational coefficient.</summary>
public sealed class SchoolPolynomial
{
    /// <summary>
    /// Each key is a monomial written as name^power pairs joined by '*' in ordinal name order, such
    /// as "x^2*y^1". The empty key is the constant term. Terms whose coefficient became zero stay
    /// in the dictionary, so IsConstant, Variables and Degree skip zero coefficients.
    /// </summary>
    private readonly Dictionary<string, BigRational> _terms;

    private SchoolPolynomial(Dictionary<string, BigRational> terms) => _terms = terms;

    public static SchoolPolynomial Constant(BigRational value) => new(new() { [string.Empty] = value });

    public static SchoolPolynomial Variable(string name) => new(new() { [name + "^1"] = BigRational.One });

    /// <summary>
    /// A polynomial such as x − x still keeps an "x^1" key with coefficient 0, and it counts as
    /// constant.
    /// </summary>
    public bool IsConstant => _terms.All(t => t.Key.Length == 0 || t.Value.Sign == 0);

    public BigRational ConstantTerm => _terms.TryGetValue(string.Empty, out var c) ? c : BigRational.Zero;

    /// <summary>The variables with a non-zero term, in alphabetical order.</summary>
    public IReadOnlyList<string> Variables => _terms.Where(t => t.Value.Sign != 0).SelectMany(t => Powers(t.Key).Keys).Distinct().Order().ToList();

    /// <summary>Highest total degree of a non-zero term.</summary>
    public int Degree => _terms.Where(t => t.Value.Sign != 0).Select(t => Powers(t.Key).Values.Sum()).DefaultIfEmpty(0).Max();

    /// <summary>The coefficient of variable^1 alone.</summary>
    public BigRational Linear(string variable) => _terms.TryGetValue(variable + "^1", out var c) ? c : BigRational.Zero;

    /// <summary>Coefficients of a one-variable polynomial, highest power first.</summary>
    public IReadOnlyList<BigRational> Descending(string variable)
    {
        var degree = Degree;
        var list = new BigRational[degree + 1];
        for (var k = 0; k <= degree; k++)
            list[degree - k] = k == 0 ? ConstantTerm : _terms.TryGetValue($"{variable}^{k}", out var c) ? c : BigRational.Zero;
        return list;
    }

    public SchoolPolynomial Add(SchoolPolynomial other)
    {
        // Add and Scale build new dictionaries and leave both operands as they were.
        var sum = new Dictionary<string, BigRational>(_terms);
        foreach (var (key, value) in other._terms)
            sum[key] = (sum.TryGetValue(key, out var c) ? c : BigRational.Zero) + value;
        return new(sum);
    }

    public SchoolPolynomial Scale(BigRational factor) => new(_terms.ToDictionary(t => t.Key, t => t.Value * factor));

    public SchoolPolynomial Multiply(SchoolPolynomial other)
    {
        var product = new Dictionary<string, BigRational>();
        foreach (var (ka, va) in _terms)
            foreach (var (kb, vb) in other._terms)
            {
                // Powers returns a new dictionary, so adding the other monomial's powers does not
                // change the key ka. For example, x^1 times x^1 gives x^2, and the constant key
                // times "x^1" gives "x^1".
                var powers = Powers(ka);
                foreach (var (name, power) in Powers(kb))
                    powers[name] = powers.GetValueOrDefault(name) + power;
                // Sorting names before joining gives x·y and y·x the same key, so their
                // coefficients add up in one entry.
                var key = string.Join("*", powers.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}^{p.Value}"));
                product[key] = (product.TryGetValue(key, out var c) ? c : BigRational.Zero) + va * vb;
            }
        return new(product);
    }

    private static Dictionary<string, int> Powers(string key)
        => key.Length == 0 ? new() : key.Split('*').Select(p => p.Split('^')).ToDictionary(p => p[0], p => int.Parse(p[1], CultureInfo.InvariantCulture));
}
