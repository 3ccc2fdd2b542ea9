/*
 * Evaluates a calculator line to an exact value, using a recursive-descent parser over the raw
 * text. Binding runs from loosest to tightest: Expression for + and −, Term for ×, ÷ and implicit
 * products, Unary for leading minus, Power for ^, and Primary for brackets, numbers and function
 * calls. Values are built from ExactRational and ExactValue, whose arithmetic keeps fractions
 * reduced and roots simplified. Any construct with no exact form throws NoExactForm from deep in
 * the recursion, and TryEvaluate turns it into null. ToEchoNodes then lays a value out as textbook
 * nodes.
 */
using System.Globalization;
using System.Numerics;
using Meldero.Engine.Leibniz;

namespace Meldero.Desktop.Input;

/// <summary>
/// Evaluates a calculator line exactly where it can: rationals and square-root surds under
/// + − × ÷, whole powers, square roots, and sin/cos/tan of the special angles in degrees.
/// Anything else (π, e, logs of non-powers, radians) has no exact form and gives null, so only
/// the decimal shows.
/// </summary>
public sealed class SchoolExactEvaluator
{
    /// <summary>The exact value of <paramref name="source"/>, or null when it has none.</summary>
    public ExactValue? TryEvaluate(string source, AngleMode angleMode)
    {
        // Only NoExactForm is caught here; it unwinds from any depth of the parse.
        try
        {
            var parser = new Parser(source, angleMode);
            var value = parser.Expression();
            // Text left over after a complete expression, as in "2)", gives null rather than the
            // partial value.
            return parser.AtEnd ? value : null;
        }
        catch (NoExactForm)
        {
            return null;
        }
    }

    /// <summary>
    /// Used purely as a signal to abandon the parse; it carries no data.
    /// </summary>
    private sealed class NoExactForm : Exception;

    /// <summary>
    /// The cursor _at is the only mutable state, so each Parser serves a single parse.
    /// </summary>
    private sealed class Parser(string text, AngleMode angleMode)
    {
        private int _at;

        /// <summary>
        /// Trailing spaces count as the end because SkipSpaces runs first.
        /// </summary>
        public bool AtEnd
        {
            get
            {
                SkipSpaces();
                return _at >= text.Length;
            }
        }

        /// <summary>
        /// Left-associative, with subtraction done as adding the negation: "1-2-3" is (1 + −2) + −3
        /// = −4.
        /// </summary>
        public ExactValue Expression()
        {
            var value = Term();
            while (true)
            {
                if (Eat('+'))
                    value = value.Add(Term());
                else if (Eat('-'))
                    value = value.Add(Term().Negate());
                else
                    return value;
            }
        }

        /// <summary>
        /// Implicit multiplication binds like ×, so "2sqrt(2)" or "2(3)" multiplies. Division
        /// multiplies by the reciprocal: 6/4 becomes 6 × 1/4 = 3/2. A zero divisor, or one with two
        /// or more surds, has no reciprocal and so no exact form.
        /// </summary>
        private ExactValue Term()
        {
            var value = Unary();
            while (true)
            {
                if (Eat('*'))
                    value = value.Multiply(Unary());
                else if (Eat('/'))
                    value = value.Multiply(Unary().Reciprocal() ?? throw new NoExactForm());
                else if (StartsPrimary())
                    value = value.Multiply(Unary()); // 2√2, 2(3): implicit multiplication
                else
                    return value;
            }
        }

        /// <summary>
        /// Minus binds looser than ^: "-2^2" is Negate(2^2) = −4.
        /// </summary>
        private ExactValue Unary() => Eat('-') ? Unary().Negate() : Power();

        private ExactValue Power()
        {
            var value = Primary();
            if (!Eat('^'))
                return value;
            // The exponent is parsed by Unary, which reaches Power again, so ^ is
            // right-associative: 2^3^2 = 2^9 = 512.
            var exponent = Unary();
            // Only an exponent of exactly 1/2 becomes a square root; any other fraction gives
            // null.
            if (exponent.IsRational && exponent.Rational == new ExactRational(1, 2))
                return value.Sqrt() ?? throw new NoExactForm();
            // The limit of 64 bounds the repeated multiplication below.
            if (!exponent.IsInteger || BigInteger.Abs(exponent.Rational.N) > 64)
                throw new NoExactForm();
            var n = (int)exponent.Rational.N;
            var result = ExactValue.FromRational(ExactRational.One);
            // 0^0 gives 1 because the loop never runs. A negative power inverts the positive one:
            // 2^-3 is 1/8, and 0^-1 has no reciprocal.
            for (var i = 0; i < Math.Abs(n); i++)
                result = result.Multiply(value);
            return n >= 0 ? result : result.Reciprocal() ?? throw new NoExactForm();
        }

        private ExactValue Primary()
        {
            SkipSpaces();
            if (Eat('('))
            {
                var inner = Expression();
                // A missing ')' is tolerated, so "(1+2" evaluates to 3.
                Eat(')');
                return inner;
            }
            // A leading point is accepted, as in ".5".
            if (_at < text.Length && (char.IsDigit(text[_at]) || text[_at] == '.'))
                return Number();
            if (_at < text.Length && char.IsLetter(text[_at]))
            {
                var start = _at;
                while (_at < text.Length && char.IsLetterOrDigit(text[_at]))
                    _at++;
                // Function names match case-insensitively; a name is a letter followed by letters
                // or digits.
                var name = text[start.._at].ToLowerInvariant();
                if (!Eat('('))
                    throw new NoExactForm(); // π, e and other names have no exact form here
                var argument = Expression();
                Eat(')');
                return Function(name, argument);
            }
            throw new NoExactForm();
        }

        private ExactValue Number()
        {
            var start = _at;
            while (_at < text.Length && (char.IsDigit(text[_at]) || text[_at] == '.'))
                _at++;
            // "1.25" gives digits "125" with scale 2, that is 125/100 = 5/4. A lone "." has no
            // digits and is rejected.
            var literal = text[start.._at];
            var dot = literal.IndexOf('.');
            var digits = literal.Replace(".", string.Empty);
            if (digits.Length == 0)
                throw new NoExactForm();
            var scale = dot < 0 ? 0 : literal.Length - dot - 1;
            return ExactValue.FromRational(new ExactRational(BigInteger.Parse(digits, CultureInfo.InvariantCulture), BigInteger.Pow(10, scale)));
        }

        private ExactValue Function(string name, ExactValue x)
        {
            switch (name)
            {
                case "sqrt":
                    return x.Sqrt() ?? throw new NoExactForm();
                case "sin" or "cos" or "tan" or "cot":
                    // Trigonometry is exact only for whole numbers of degrees.
                    if (angleMode != AngleMode.Degrees || !x.IsInteger)
                        throw new NoExactForm();
                    // Folds any whole angle into [0, 360): −30 becomes 330.
                    var degrees = (int)(((x.Rational.N % 360) + 360) % 360);
                    var sin = SinDegrees(degrees);
                    // cos d = sin(d + 90°); cos 60 reads sin 150, which folds to 30 and gives 1/2.
                    var cos = SinDegrees((degrees + 90) % 360);
                    // tan 90 and cot 0 divide by zero, so Reciprocal is null and they have no
                    // exact form.
                    return name switch
                    {
                        "sin" => sin,
                        "cos" => cos,
                        "tan" => sin.Multiply(cos.Reciprocal() ?? throw new NoExactForm()),
                        _ => cos.Multiply(sin.Reciprocal() ?? throw new NoExactForm()),
                    };
                case "factorial":
                    // Limited to 0…300. Both 0! and 1! give 1 because the loop does not run.
                    if (!x.IsInteger || x.Rational.N.Sign < 0 || x.Rational.N > 300)
                        throw new NoExactForm();
                    var product = BigInteger.One;
                    for (var i = 2; i <= (int)x.Rational.N; i++)
                        product *= i;
                    return ExactValue.FromRational(new ExactRational(product, 1));
                // Base-10 log, exact only for powers of ten: 1000 trims to "1" and yields 3, and
                // log 1 yields 0.
                case "log":
                    if (x.IsInteger && x.Rational.N.Sign > 0)
                    {
                        var s = x.Rational.N.ToString(CultureInfo.InvariantCulture);
                        if (s.TrimEnd('0') == "1")
                            return ExactValue.FromRational(new ExactRational(s.Length - 1, 1));
                    }
                    throw new NoExactForm();
                default:
                    throw new NoExactForm();
            }
        }

        /// <summary>sin of a whole number of degrees in [0, 360): exact only at multiples of 30° and 45°.</summary>
        private static ExactValue SinDegrees(int degrees)
        {
            // Uses sin(180 + a) = −sin a and sin(180 − a) = sin a. For 210: sign −1, a = 30,
            // result −1/2. For 270: a = 90, result −1.
            var quadrantSign = degrees >= 180 ? -1 : 1;
            var a = degrees % 180;
            if (a > 90)
                a = 180 - a;
            var value = a switch
            {
                0 => ExactValue.FromRational(ExactRational.Zero),
                30 => ExactValue.FromRational(new ExactRational(1, 2)),
                45 => ExactValue.Surd(new ExactRational(1, 2), 2),
                60 => ExactValue.Surd(new ExactRational(1, 2), 3),
                90 => ExactValue.FromRational(ExactRational.One),
                _ => throw new NoExactForm(),
            };
            return quadrantSign < 0 ? value.Negate() : value;
        }

        /// <summary>
        /// True when the next character can begin an implicit-multiplication operand.
        /// </summary>
        private bool StartsPrimary()
        {
            SkipSpaces();
            return _at < text.Length && (char.IsDigit(text[_at]) || text[_at] == '(' || char.IsLetter(text[_at]));
        }

        private bool Eat(char c)
        {
            SkipSpaces();
            if (_at >= text.Length || text[_at] != c)
                return false;
            _at++;
            return true;
        }

        private void SkipSpaces()
        {
            while (_at < text.Length && text[_at] == ' ')
                _at++;
        }
    }
}

/// <summary>An exact rational, always reduced with a positive denominator.</summary>
public readonly record struct ExactRational
{
    /// <summary>
    /// Both sign and sharing of factors are normalized here, and every operator result passes
    /// through, so equal values compare equal.
    /// </summary>
    public ExactRational(BigInteger n, BigInteger d)
    {
        if (d.IsZero)
            throw new DivideByZeroException();
        // The GCD is non-negative, so it is flipped for a negative denominator: (3, −6) gives g =
        // −3 and the result −1/2. (0, d) reduces to 0/1.
        var g = BigInteger.GreatestCommonDivisor(n, d);
        if (d.Sign < 0)
            g = -g;
        N = n / g;
        D = d / g;
    }

    public BigInteger N { get; }
    public BigInteger D { get; }

    public static ExactRational Zero => new(0, 1);
    public static ExactRational One => new(1, 1);

    public static ExactRational operator +(ExactRational a, ExactRational b) => new(a.N * b.D + b.N * a.D, a.D * b.D);
    public static ExactRational operator *(ExactRational a, ExactRational b) => new(a.N * b.N, a.D * b.D);
    /// <summary>
    /// There is no binary minus; subtraction is written a + −b.
    /// </summary>
    public static ExactRational operator -(ExactRational a) => new(-a.N, a.D);
}

/// <summary>
/// An exact value <c>q + Σ cᵢ√rᵢ</c>: a rational part and rational multiples of square roots of
/// square-free integers. Each part renders through <see cref="ExactResult"/>.
/// </summary>
public sealed class ExactValue
{
    /// <summary>
    /// Private, so values come only from FromRational, Surd and the arithmetic methods, which
    /// maintain the invariants on Surds.
    /// </summary>
    private ExactValue(ExactRational rational, IReadOnlyDictionary<BigInteger, ExactRational> surds)
    {
        Rational = rational;
        Surds = surds;
    }

    public ExactRational Rational { get; }

    /// <summary>Coefficient by square-free radicand; no zero coefficients.</summary>
    public IReadOnlyDictionary<BigInteger, ExactRational> Surds { get; }

    /// <summary>
    /// Correct only because zero coefficients are never stored.
    /// </summary>
    public bool IsRational => Surds.Count == 0;
    public bool IsInteger => IsRational && Rational.D.IsOne;

    public static ExactValue FromRational(ExactRational q) => new(q, new Dictionary<BigInteger, ExactRational>());

    /// <summary><paramref name="coefficient"/>·√<paramref name="radicand"/>, simplified.</summary>
    public static ExactValue Surd(ExactRational coefficient, BigInteger radicand)
    {
        // Surd(1, 12) simplifies to 2√3. A radicand that reduces to 1, or a zero coefficient,
        // collapses to a plain rational.
        var (outside, inside) = SimplifyRoot(radicand);
        coefficient *= new ExactRational(outside, 1);
        if (inside.IsOne || coefficient.N.IsZero)
            return FromRational(coefficient);
        return new ExactValue(ExactRational.Zero, new Dictionary<BigInteger, ExactRational> { [inside] = coefficient });
    }

    public ExactValue Negate() => new(-Rational, Surds.ToDictionary(s => s.Key, s => -s.Value));

    /// <summary>
    /// Works on a copy, so neither operand changes. Terms that cancel are removed, which keeps the
    /// no-zero invariant.
    /// </summary>
    public ExactValue Add(ExactValue other)
    {
        var surds = Surds.ToDictionary(s => s.Key, s => s.Value);
        foreach (var (radicand, c) in other.Surds)
        {
            var sum = surds.TryGetValue(radicand, out var mine) ? mine + c : c;
            if (sum.N.IsZero)
                surds.Remove(radicand);
            else
                surds[radicand] = sum;
        }
        return new ExactValue(Rational + other.Rational, surds);
    }

    /// <summary>
    /// Expands (q₁ + Σ)(q₂ + Σ) term by term. Each surd product goes back through Surd to be
    /// simplified, so √2·√6 = √12 = 2√3 and √2·√2 = 2.
    /// </summary>
    public ExactValue Multiply(ExactValue other)
    {
        var result = FromRational(Rational * other.Rational);
        foreach (var (r, c) in other.Surds)
            result = result.Add(Surd(Rational * c, r));
        foreach (var (r, c) in Surds)
        {
            result = result.Add(Surd(other.Rational * c, r));
            foreach (var (r2, c2) in other.Surds)
                result = result.Add(Surd(c * c2, r * r2));
        }
        return result;
    }

    /// <summary>1/x for a rational or one-surd value (by its conjugate); null for zero or longer sums.</summary>
    public ExactValue? Reciprocal()
    {
        if (IsRational)
            return Rational.N.IsZero ? null : FromRational(new ExactRational(Rational.D, Rational.N));
        if (Surds.Count > 1)
            return null;
        // For 1/(1+√2): norm = 1 − 2 = −1, so the result is −1 + √2.
        var (m, c) = Surds.First();
        // (q + c√m)(q − c√m) = q² − c²m, a rational that is never zero for square-free m > 1.
        var norm = Rational * Rational + -(c * c * new ExactRational(m, 1));
        var inverse = new ExactRational(norm.D, norm.N);
        return new ExactValue(Rational * inverse, new Dictionary<BigInteger, ExactRational> { [m] = -(c * inverse) });
    }

    /// <summary>√x of a non-negative rational; null otherwise.</summary>
    public ExactValue? Sqrt()
    {
        if (!IsRational || Rational.N.Sign < 0)
            return null;
        // √(p/q) = √(pq)/q
        return Surd(new ExactRational(1, Rational.D), Rational.N * Rational.D);
    }

    /// <summary>n = k²·m with m square-free; the search stops at a million, beyond that m keeps the rest.</summary>
    private static (BigInteger Outside, BigInteger Inside) SimplifyRoot(BigInteger n)
    {
        // For 72: p = 2 removes 4 (outside 2) and then a single 2 (inside 2), leaving 9; p = 3
        // removes 9 (outside 6). The result is 6√2. A factor moved inside is divided out of n, so
        // it cannot be counted again.
        BigInteger outside = 1, inside = 1;
        for (BigInteger p = 2; p <= 1_000_000 && p * p <= n; p++)
        {
            while (n % (p * p) == 0)
            {
                n /= p * p;
                outside *= p;
            }
            if (n % p == 0)
            {
                n /= p;
                inside *= p;
            }
        }
        return (outside, inside * n);
    }

    /// <summary>The textbook form: the rational part, then each surd, signs between.</summary>
    public IReadOnlyList<SchoolEchoNode> ToEchoNodes()
    {
        // Sign always writes "−" for a negative term but writes "+" only between terms, never in
        // front of the first.
        var nodes = new List<SchoolEchoNode>();
        void Sign(bool negative)
        {
            if (negative)
                nodes.Add(new SchoolEchoNode.Run("−", EchoTokenKind.Operator));
            else if (nodes.Count > 0)
                nodes.Add(new SchoolEchoNode.Run("+", EchoTokenKind.Operator));
        }

        // The rational part is skipped when it is zero beside surds, but a pure zero still shows
        // as 0.
        if (!Rational.N.IsZero || Surds.Count == 0)
        {
            Sign(Rational.N.Sign < 0);
            nodes.AddRange(ExactResult.Fraction(BigInteger.Abs(Rational.N), Rational.D).ToEchoNodes());
        }
        foreach (var (radicand, c) in Surds.OrderBy(s => s.Key))
        {
            Sign(c.N.Sign < 0);
            // A non-integer coefficient becomes a fraction: the numerator is the surd with |c.N|,
            // the denominator the integer c.D, and the sign sits outside.
            var surd = ExactResult.Surd(BigInteger.Abs(c.N), radicand).ToEchoNodes();
            nodes.AddRange(c.D.IsOne
                ? surd
                : [new SchoolEchoNode.Fraction(surd, ExactResult.Integer(c.D).ToEchoNodes())]);
        }
        return nodes;
    }
}
