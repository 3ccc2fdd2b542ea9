using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Text;
using Meldero.Build;
using Meldero.Engine.Leibniz.Numeric;

namespace Meldero.Engine.Leibniz.Units.Parser;

/// <summary>
/// Compound-unit expression parser: reduces a unit expression such as
/// <c>"kg*m*s^-2"</c>, <c>"kg·m·s⁻²"</c>, or <c>"cm2/min2"</c> to an
/// immutable <see cref="Unit"/> by combining token exponents and folding
/// prefix factors into <see cref="Unit.ScaleFactor"/>.
/// <see cref="Parse"/> is the only entry point.
/// </summary>
/// <remarks>
/// <para>
/// Grammar:
/// <code>
/// expr  := term ( '/' term )*
/// term  := factor ( ( '·' | '*' | '.' | WS ) factor )*
/// factor:= primary ( superscript-digit+ | '^' ( integer | '(' integer '/' integer ')' ) )?
/// primary:= '(' expr ')' | unit-atom
/// unit-atom := longest-match over the catalog symbols
/// prefix    := one of {f,p,n,µ,u,m,k,M,G,T,P,E} directly adjacent to a following atom
/// </code>
/// </para>
/// <para>
/// A symbol that resolves to more than one catalog entry (for example
/// <c>rad</c>, both a plane angle and an absorbed dose) throws an
/// <see cref="EngineException"/> with <c>ambiguous_unit</c>; the parser never
/// picks one silently.
/// </para>
/// </remarks>
internal static class CompoundUnitParser
{
    #region methods

    /// <summary>
    /// Parse a unit expression into a compound <see cref="Unit"/>: exponents add,
    /// prefix factors fold into <see cref="Unit.ScaleFactor"/>.
    /// </summary>
    /// <param name="expression">The unit expression to parse (e.g. "km/h", "cm²/min²", "J/(mol·K)").</param>
    /// <returns>The parsed compound <see cref="Unit"/>.</returns>
    /// <exception cref="EngineException">
    /// <c>malformed_unit_expression</c> for any grammar violation (unbalanced
    /// parentheses, missing operand, trailing text); <c>unknown_unit</c> for
    /// a token that matches no <see cref="UnitCatalog"/> symbol; <c>ambiguous_unit</c>
    /// for a symbol that resolves to more than one catalog entry.
    /// </exception>
    public static Unit Parse(string expression)
    {
        // A null expression is a caller error rather than a malformed expression, so it throws
        // ArgumentNullException and not EngineException.
        ArgumentNullException.ThrowIfNull(expression);
        string trimmed = expression.Trim();
        if (trimmed.Length == 0)
        {
            // Error messages carry the untrimmed input, so diagnostics show exactly what the user
            // wrote.
            throw Malformed(expression);
        }

        var state = new ParseState(trimmed, expression);
        Unit result = ParseExpr(ref state);
        // Trailing spaces are allowed, but any other leftover text (for example an unmatched ')')
        // makes the whole expression malformed instead of being silently ignored.
        state.SkipSpaces();
        if (!state.AtEnd)
        {
            throw Malformed(expression);
        }

        return result;
    }

    /// <summary><c>expr := term ( '/' term )*</c> — left-associative division.</summary>
    private static Unit ParseExpr(ref ParseState s)
    {
        Unit left = ParseTerm(ref s);
        while (true)
        {
            s.SkipSpaces();
            if (!s.TryConsume('/'))
            {
                break;
            }

            Unit right = ParseTerm(ref s);
            // Division is left-associative: "m/s/s" is (m/s)/s, giving s^-2, not m.
            left = left.Divide(right);
        }

        return left;
    }

    /// <summary>
    /// <c>term := factor ( ( '·' | '*' | '.' | WS ) factor )*</c>. Implicit
    /// juxtaposition ("m s") counts as multiplication only when a whitespace run is
    /// followed by another operand — trailing whitespace, <c>/</c> or <c>)</c>
    /// never creates a phantom factor.
    /// </summary>
    private static Unit ParseTerm(ref ParseState s)
    {
        Unit left = ParseFactor(ref s);
        while (true)
        {
            // Whitespace around an explicit operator is skipped inside TryConsume, so "m * s"
            // works; '.' is an operator here, so a unit symbol cannot start with '.'.
            if (s.TryConsume('·') || s.TryConsume('*') || s.TryConsume('.'))
            {
                Unit right = ParseFactor(ref s);
                left = left.Multiply(right);
                continue;
            }

            if (s.Peek() == ' ')
            {
                // The saved position lets a whitespace run that does not lead to another operand
                // be handed back untouched to the caller, which then sees '/', ')' or the end.
                int save = s.Position;
                s.SkipSpaces();
                if (s.AtEnd || s.Peek() == '/' || s.Peek() == ')')
                {
                    // Without this restore, "m )" would have its space consumed and a following
                    // '/' or ')' would be misread as an operand.
                    s.Position = save;
                    break;
                }

                Unit right = ParseFactor(ref s);
                left = left.Multiply(right);
                continue;
            }

            break;
        }

        return left;
    }

    /// <summary><c>factor := primary exponent-suffix?</c></summary>
    private static Unit ParseFactor(ref ParseState s)
    {
        Unit primary = ParsePrimary(ref s);
        BigRational? exponent = TryParsePowerSuffix(ref s);

        // Default of one is only a formality, since Power is called only when a suffix was
        // actually present.
        static BigRational ExponentOf(BigRational? e) => e ?? BigRational.One;

        return exponent is null ? primary : primary.Power(ExponentOf(exponent));
    }

    /// <summary>
    /// <c>primary := '(' expr ')' | unit-atom</c>. A parenthesis that begins a
    /// known catalog symbol is parsed as that atom; otherwise it opens a group
    /// that must be closed by a matching <c>)</c>.
    /// </summary>
    private static Unit ParsePrimary(ref ParseState s)
    {
        s.SkipSpaces();
        if (s.AtEnd)
        {
            throw Malformed(s.Original);
        }

        // The catalog is checked first, so a symbol that itself begins with '(' is read as an atom
        // and not as a group.
        if (s.Peek() == '(' && !TryMatchAtomLength(s, out _))
        {
            s.Consume();
            Unit inner = ParseExpr(ref s);
            s.SkipSpaces();
            if (!s.TryConsume(')'))
            {
                throw Malformed(s.Original);
            }

            return inner;
        }

        return ParseUnitAtom(ref s);
    }

    /// <summary>
    /// <c>unit-atom</c>: the longest catalog symbol at the cursor; failing that, or when a
    /// prefix split covers more characters, a
    /// single-character prefix from <see cref="SiPrefix.Factors"/> followed by the
    /// longest catalog symbol, with the prefix factor multiplied into the result's
    /// <see cref="Unit.ScaleFactor"/>. A run of characters that matches neither
    /// form throws <see cref="EngineException"/> <c>unknown_unit</c>.
    /// </summary>
    private static Unit ParseUnitAtom(ref ParseState s)
    {
        s.SkipSpaces();
        if (s.AtEnd)
        {
            throw Malformed(s.Original);
        }

        // The whole symbol wins unless a prefix split covers more characters, so "min" is minutes
        // ("m" + "in" is no longer) while "ms" is milli + second rather than "m" with "s" left over.
        if (TryMatchAtomLength(s, out int atomLength))
        {
            var split = s.Clone();
            split.Advance(1);
            if (!(SiPrefix.Factors.ContainsKey(s.Peek().ToString())
                && TryMatchAtomLength(split, out int splitLength)
                && 1 + splitLength > atomLength))
            {
                string spelling = s.Slice(atomLength);
                s.Advance(atomLength);
                return ResolveSpelling(spelling, s.Original);
            }
        }

        char prefixChar = s.Peek();
        string prefixKey = prefixChar.ToString();
        // Only single-character prefixes are tried, and just once: "da" or a stacked prefix such
        // as "kk" is never split this way.
        if (SiPrefix.Factors.TryGetValue(prefixKey, out decimal prefixFactor))
        {
            // The look-ahead runs on a copy, so when no atom follows the prefix the cursor stays
            // put and the unknown-run report starts at the prefix character.
            var after = s.Clone();
            after.Advance(1);
            if (TryMatchAtomLength(after, out int innerLength))
            {
                string innerSpelling = after.Slice(innerLength);
                s.Advance(1 + innerLength);

                Unit inner = ResolveSpelling(innerSpelling, s.Original);
                // Example: "km" with "m" in the catalog gives scale 1000 × m's scale. The display
                // concatenates the prefix and the symbol as written, so "um" stays "um" and is not
                // shown as "µm".
                return new Unit(inner.Exponents, inner.ScaleFactor * prefixFactor, prefixKey + innerSpelling);
            }
        }

        // An empty run means the cursor is on a structural character, such as a stray '/' or '^',
        // so that is reported as malformed rather than as unknown_unit.
        string unknownRun = s.ReadUnknownRun();
        if (unknownRun.Length == 0)
        {
            throw Malformed(s.Original);
        }

        throw new EngineException(UnitErrors.UnknownUnit(unknownRun));
    }

    /// <summary>
    /// Look up a catalog symbol via <c>UnitCatalog.BySymbol</c>: exactly one entry
    /// is the only acceptable outcome; any other count throws <c>ambiguous_unit</c>.
    /// </summary>
    private static Unit ResolveSpelling(string spelling, string original)
    {
        // Every caller passes a spelling that TryMatchAtomLength has just found in BySymbol, so
        // the indexer is not expected to miss here.
        ImmutableArray<UnitCatalogEntry> entries = UnitCatalog.BySymbol[spelling];
        switch (entries.Length)
        {
            case 1:
                return UnitCatalog.ToUnit(entries[0]);
            default:
                // Every count other than one goes to the same ambiguous_unit error, and that error
                // always carries the rad/cGy hint whatever the symbol is.
                throw new EngineException(UnitErrors.AmbiguousUnit(spelling, RadHint));
        }
    }

    /// <summary>
    /// Find the length of the longest catalog symbol that the remaining text begins
    /// with. Bounded by <see cref="UnitCatalog.LongestSpelling"/>, so the loop runs at
    /// most that many iterations.
    /// </summary>
    private static bool TryMatchAtomLength(in ParseState s, out int length)
    {
        ParseState remainingSlice = s;
        return TryMatchAtomLength(remainingSlice.Remaining, out length);
    }

    private static bool TryMatchAtomLength(ReadOnlySpan<char> remaining, out int length)
    {
        // Trying the longest length first makes matching greedy. Example: with "Pa" and "P" both
        // present, "Pa" is taken.
        int max = Math.Min(remaining.Length, UnitCatalog.LongestSpelling);
        for (int len = max; len >= 1; len--)
        {
            // A new string is allocated for each candidate length, because the dictionary is keyed
            // by string.
            if (UnitCatalog.BySymbol.ContainsKey(new string(remaining.Slice(0, len))))
            {
                length = len;
                return true;
            }
        }

        length = 0;
        return false;
    }

    /// <summary>
    /// Parse an optional exponent suffix after a factor: a run of Unicode superscript
    /// digit/sign characters (<c>⁰¹²³⁴⁵⁶⁷⁸⁹</c>, ⁻), or a caret-introduced exponent.
    /// Returns <c>null</c> when the next character is neither, leaving the input
    /// untouched.
    /// </summary>
    private static BigRational? TryParsePowerSuffix(ref ParseState s)
    {
        if (IsSuperscript(s.Peek()))
        {
            var digits = new StringBuilder();
            bool negative = false;
            while (IsSuperscript(s.Peek()))
            {
                char c = s.Consume();
                // A superscript minus anywhere in the run makes the whole exponent negative: "⁻²",
                // "²⁻" and "⁻⁻²" all give -2.
                if (c == '⁻')
                {
                    negative = true;
                    continue;
                }

                digits.Append(SuperscriptDigit(c));
            }

            // A run made only of '⁻' has no digits and is rejected here rather than reaching
            // BigInteger.Parse.
            if (digits.Length == 0)
            {
                throw Malformed(s.Original);
            }

            // BigInteger means long superscript runs cannot overflow at parse time.
            BigInteger value = BigInteger.Parse(digits.ToString(), CultureInfo.InvariantCulture);
            return new BigRational(negative ? BigInteger.Negate(value) : value);
        }

        if (s.TryConsume('^'))
        {
            return ParseCaretExponent(ref s);
        }

        return null;
    }

    /// <summary>
    /// A caret-introduced exponent is a plain (optionally signed) integer, or a
    /// parenthesised signed fraction <c>(p/q)</c> (e.g. <c>s^(2/3)</c>) giving an
    /// exact <see cref="BigRational"/>. A zero denominator is
    /// <c>malformed_unit_expression</c>.
    /// </summary>
    private static BigRational ParseCaretExponent(ref ParseState s)
    {
        if (s.TryConsume('('))
        {
            // ReadSignedInteger does not skip spaces, so "^( 2/3)" is malformed, while spaces
            // before '/' and ')' are accepted through TryConsume.
            BigInteger numerator = ReadSignedInteger(ref s);
            BigInteger denominator;
            if (s.TryConsume('/'))
            {
                // A negative denominator is accepted; "(2/-3)" gives the same value as "(-2/3)",
                // assuming BigRational normalises signs.
                denominator = ReadSignedInteger(ref s);
            }
            else
            {
                // "^(3)" without a slash is accepted as the integer 3.
                denominator = BigInteger.One;
            }

            if (!s.TryConsume(')'))
            {
                throw Malformed(s.Original);
            }

            // The zero-denominator check comes after the ')' check, so "(2/0" is reported as
            // malformed for the missing parenthesis first; both cases raise the same error.
            if (denominator.IsZero)
            {
                throw Malformed(s.Original);
            }

            return new BigRational(numerator, denominator);
        }

        return new BigRational(ReadSignedInteger(ref s));
    }

    private static BigInteger ReadSignedInteger(ref ParseState s)
    {
        var digits = new StringBuilder();
        char lead = s.Peek();
        // At most one leading sign is taken; "^--2" fails because no digit follows the first '-'.
        bool hasSign = lead == '+' || lead == '-';
        if (hasSign)
        {
            digits.Append(s.Consume());
        }

        int count = 0;
        while (char.IsAsciiDigit(s.Peek()))
        {
            digits.Append(s.Consume());
            count++;
        }

        // A lone sign, or an empty exponent as in "m^", fails here and is not parsed as zero.
        if (count == 0)
        {
            throw Malformed(s.Original);
        }

        return BigInteger.Parse(digits.ToString(), CultureInfo.InvariantCulture);
    }

    #endregion

    #region helpers

    /// <summary>
    /// Hint attached to the <c>ambiguous_unit</c> error for a symbol that resolves
    /// to more than one catalog entry.
    /// </summary>
    private const string RadHint = "ambiguous: write `rad` (angle) or `cGy` (dose)";

    /// <summary>
    /// Every grammar error goes through this helper, so all of them carry the caller's untrimmed
    /// text.
    /// </summary>
    private static EngineException Malformed(string original)
        => new(UnitErrors.MalformedUnitExpression(original));

    private static bool IsSuperscript(char c) => c switch
    {
        '⁰' or '¹' or '²' or '³' or '⁴' or '⁵' or '⁶' or '⁷' or '⁸' or '⁹' or '⁻' => true,
        _ => false,
    };

    /// <summary>
    /// Only reached for characters that IsSuperscript accepted and that are not '⁻', so the
    /// throwing arm is not hit by parser input.
    /// </summary>
    private static char SuperscriptDigit(char c) => c switch
    {
        '⁰' => '0',
        '¹' => '1',
        '²' => '2',
        '³' => '3',
        '⁴' => '4',
        '⁵' => '5',
        '⁶' => '6',
        '⁷' => '7',
        '⁸' => '8',
        '⁹' => '9',
        _ => throw new InvalidOperationException($"Not a superscript digit: U+{(int)c:X4}."),
    };

    /// <summary>
    /// Mutable cursor over the parsed text, threaded by <see langword="ref"/> through
    /// every grammar production. <see cref="Clone"/> supports bounded look-ahead
    /// without committing the outer cursor.
    /// </summary>
    private struct ParseState
    {
        private readonly string _text;

        public ParseState(string text, string original)
        {
            this._text = text;
            Original = original;
            Position = 0;
        }

        public string Original { get; }

        public int Position { get; set; }

        /// <summary>
        /// Peek returns '\0' at the end, and every production treats that as "no match" rather than
        /// as a character.
        /// </summary>
        public bool AtEnd => this.Position >= this._text.Length;

        public ReadOnlySpan<char> Remaining => this._text.AsSpan(this.Position);

        public char Peek() => this.Position < this._text.Length ? this._text[this.Position] : '\0';

        /// <summary>
        /// Unlike Peek, Consume has no bounds guard, so callers must check the next character
        /// first.
        /// </summary>
        public char Consume() => this._text[this.Position++];

        public void Advance(int n) => this.Position += n;

        public string Slice(int length) => this._text.Substring(this.Position, length);

        public void SkipSpaces()
        {
            while (this.Position < this._text.Length && this._text[this.Position] == ' ')
            {
                this.Position++;
            }
        }

        /// <summary>
        /// Consume exactly one <paramref name="c"/> after skipping leading spaces;
        /// <c>false</c> (with the position fully restored, including any skipped space)
        /// when the next non-space character is different.
        /// </summary>
        public bool TryConsume(char c)
        {
            this.SkipLeadingSpacesForOperator(c);
            if (this.Position < this._text.Length && this._text[this.Position] == c)
            {
                this.Position++;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The skip is committed only if c follows the spaces; otherwise the position is restored,
        /// so a failed TryConsume never eats whitespace that a juxtaposition check relies on.
        /// </summary>
        private void SkipLeadingSpacesForOperator(char c)
        {
            if (c == ' ')
            {
                return;
            }

            int save = this.Position;
            while (this.Position < this._text.Length && this._text[this.Position] == ' ')
            {
                this.Position++;
            }

            if (this.Position >= this._text.Length || this._text[this.Position] != c)
            {
                this.Position = save;
            }
        }

        /// <summary>
        /// A value copy used for non-committing look-ahead.
        /// </summary>
        public ParseState Clone() => this;

        /// <summary>
        /// Consume the maximal run of characters that are neither a space nor a
        /// structural grammar character, returning it verbatim for an
        /// <c>unknown_unit</c> diagnostic.
        /// </summary>
        public string ReadUnknownRun()
        {
            int start = this.Position;
            while (this.Position < this._text.Length && !IsStructural(this._text[this.Position]))
            {
                this.Position++;
            }

            return this._text[start..this.Position];
        }

        /// <summary>
        /// '.' is absent from this set although it is a multiplication operator, so an unknown run
        /// such as "xx.m" is reported whole.
        /// </summary>
        private static bool IsStructural(char c) => c switch
        {
            ' ' or '(' or ')' or '*' or '/' or '^' or '·' => true,
            _ => false,
        };
    }

    #endregion
}

/// <summary>
/// The S.I. prefix set folded into <see cref="Unit.ScaleFactor"/> as exact
/// decimals. <see cref="CanonicalMicro"/> and the plain <c>"u"</c> are both
/// accepted for micro.
/// </summary>
internal static class SiPrefix
{
    #region methods — canonical spelling

    /// <summary>
    /// The micro sign U+00B5; the Greek mu U+03BC is a different character and is not in the table.
    /// </summary>
    public const string CanonicalMicro = "µ";

    #endregion

    #region fields + methods — factor table

    /// <summary>
    /// Prefix factors keyed by the prefix's single-character symbol.
    /// </summary>
    /// <seealso cref="CompoundUnitParser"/>
    public static readonly FrozenDictionary<string, decimal> Factors
        = new Dictionary<string, decimal>(StringComparer.Ordinal)
        {
            ["f"] = 1m / 1_000_000_000_000_000m,
            ["p"] = 1m / 1_000_000_000_000m,
            ["n"] = 1m / 1_000_000_000m,
            [CanonicalMicro] = 1m / 1_000_000m,
            ["u"] = 1m / 1_000_000m,
            ["m"] = 1m / 1_000m,
            ["k"] = 1_000m,
            ["M"] = 1_000_000m,
            ["G"] = 1_000_000_000m,
            ["T"] = 1_000_000_000_000m,
            ["P"] = 1_000_000_000_000_000m,
            ["E"] = 1_000_000_000_000_000_000m,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    #endregion
}
