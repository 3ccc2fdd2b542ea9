/*
 * Scans the source left to right in Tokenize, choosing a branch by the current character, and
 * appends tokens and diagnostics as it goes. The scan state is the position, the current line
 * number and the offset where that line began. Every token and diagnostic takes its line and
 * column from that state at the moment it is added. The reader helpers move the position forward,
 * and Peek supplies lookahead. A bad character or an unterminated text is reported and scanning
 * goes on, so faulty input still yields a list ending in Eof.
 */
namespace Meldero.Language.Church.Tokenizer;

/// <summary>
/// Turns normalised Church source into tokens, one line at a time, ending with
/// <see cref="TokenKind.Eof"/>. Lines and columns are 1-based. A number followed by a
/// duration unit, a three-letter currency code or any other word lexes as one duration,
/// money or quantity literal.
/// </summary>
public sealed class Lexer
{
    private readonly string _text;
    private readonly List<Token> _tokens = new();
    private int _pos;
    private int _line = 1;
    /// <summary>
    /// Offset of the first character of the current line; a column is offset minus this plus 1.
    /// </summary>
    private int _lineStart;

    public Lexer(string text)
    {
        _text = text ?? throw new ArgumentNullException(nameof(text));
    }

    /// <summary>Lexical errors, in source order.</summary>
    public List<Diagnostic> Diagnostics { get; } = new();

    /// <summary>
    /// Works on the instance's own position and list, so a second call on the same instance only
    /// appends another Eof to the list it already returned.
    /// </summary>
    public List<Token> Tokenize()
    {
        while (_pos < _text.Length)
        {
            char c = _text[_pos];
            int start = _pos;
            // The Newline token is added before the line counter moves, so it carries the line it
            // ends; columns on the next line count from just after it.
            if (c == '\n')
            {
                Add(TokenKind.Newline, string.Empty, start);
                _pos++;
                _line++;
                _lineStart = _pos;
            }
            else if (char.IsWhiteSpace(c))
            {
                // Other whitespace, including '\r', is skipped without a token.
                _pos++;
            }
            else if (c == '#')
            {
                // The comment text drops the '#' and the surrounding spaces. The newline is left
                // for the loop, so it still yields a Newline token.
                int end = LineEnd();
                Add(TokenKind.Comment, _text[(start + 1)..end].Trim(), start);
                _pos = end;
            }
            else if (c == '"')
            {
                LexText(start);
            }
            else if (char.IsAsciiDigit(c) || (c == '.' && char.IsAsciiDigit(Peek(1))))
            {
                // A leading '.' counts as a number only when a digit follows, so ".5" lexes as a
                // number and a lone '.' as Dot.
                LexNumber(start);
            }
            else if (ReservedWords.CurrencyGlyphs.Contains(c) && (char.IsAsciiDigit(Peek(1)) || Peek(1) == '.'))
            {
                // The glyph is skipped first so ReadNumber sees only the digits: Value holds the
                // number text, Unit holds the glyph, and Text keeps both.
                _pos++;
                string number = ReadNumber();
                Add(TokenKind.Money, _text[start.._pos], start, number, c.ToString());
            }
            else if (char.IsLetter(c) || c == '_')
            {
                string word = ReadWord();
                // TRUE and FALSE, in any letter case, become Bool before the keyword check runs.
                TokenKind kind = word.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || word.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
                    ? TokenKind.Bool
                    : ReservedWords.IsKeyword(word) ? TokenKind.Keyword : TokenKind.Identifier;
                Add(kind, word, start);
            }
            else
            {
                LexOperator(c, start);
            }
        }

        Add(TokenKind.Eof, string.Empty, _pos);
        return _tokens;
    }

    private void LexOperator(char c, int start)
    {
        // Two-character forms sit above their one-character prefixes because the first matching
        // arm wins. '<>' and '!=' both give NotEquals, and the Unicode signs give the same kinds
        // as their ASCII spellings. Peek(1) past the end is '\0', which matches no two-character
        // form.
        char next = Peek(1);
        (TokenKind kind, int length) = c switch
        {
            '(' => (TokenKind.LParen, 1),
            ')' => (TokenKind.RParen, 1),
            '[' => (TokenKind.LBracket, 1),
            ']' => (TokenKind.RBracket, 1),
            ',' => (TokenKind.Comma, 1),
            '.' => (TokenKind.Dot, 1),
            '+' => (TokenKind.Plus, 1),
            '-' when next == '>' => (TokenKind.Arrow, 2),
            '-' => (TokenKind.Minus, 1),
            '→' => (TokenKind.Arrow, 1),
            '*' or '×' => (TokenKind.Star, 1),
            '/' or '÷' => (TokenKind.Slash, 1),
            '^' => (TokenKind.Caret, 1),
            '=' => (TokenKind.Equals, 1),
            '<' when next == '=' => (TokenKind.LessOrEqual, 2),
            '<' when next == '>' => (TokenKind.NotEquals, 2),
            '<' => (TokenKind.LessThan, 1),
            '>' when next == '=' => (TokenKind.GreaterOrEqual, 2),
            '>' => (TokenKind.GreaterThan, 1),
            '!' when next == '=' => (TokenKind.NotEquals, 2),
            '≠' => (TokenKind.NotEquals, 1),
            '≤' => (TokenKind.LessOrEqual, 1),
            '≥' => (TokenKind.GreaterOrEqual, 1),
            _ => (TokenKind.Eof, 0),
        };
        // Eof with length 0 only marks "no match": the character is reported, skipped and produces
        // no token.
        if (length == 0)
        {
            Report("E1004-SYNTAX-ERROR", start, c.ToString(), $"unexpected character '{c}'");
            _pos++;
            return;
        }

        _pos += length;
        Add(kind, _text[start.._pos], start);
    }

    /// <summary>Text runs to the next quote on the same line; there are no escapes.</summary>
    private void LexText(int start)
    {
        int end = LineEnd();
        // The search is limited to the current line: a count of end − start − 1 covers from just
        // after the opening quote up to the line end.
        int close = _text.IndexOf('"', start + 1, end - start - 1);
        if (close < 0)
        {
            // An unterminated text still yields a Text token holding the rest of the line, and the
            // position stops at the line end so the newline is lexed normally.
            Report("E1004-MALFORMED-LITERAL", start, _text[start..end], "unterminated text literal");
            Add(TokenKind.Text, _text[(start + 1)..end], start);
            _pos = end;
            return;
        }

        Add(TokenKind.Text, _text[(start + 1)..close], start);
        _pos = close + 1;
    }

    private void LexNumber(int start)
    {
        string number = ReadNumber();

        // hh:mm[:ss] after a whole number is a time of day.
        if (Peek(0) == ':' && char.IsAsciiDigit(Peek(1)) && char.IsAsciiDigit(Peek(2)) && number.All(char.IsAsciiDigit))
        {
            // A whole number followed by a colon and two digits is a time, e.g. "9:30". The
            // all-digits check keeps "1.5:30" out. Each step of 3 skips ':' and two digits, and an
            // optional second ":ss" gives "12:30:45".
            _pos += 3;
            if (Peek(0) == ':' && char.IsAsciiDigit(Peek(1)) && char.IsAsciiDigit(Peek(2)))
            {
                _pos += 3;
            }

            Add(TokenKind.Time, _text[start.._pos], start);
            return;
        }

        // Saved so the position can return here when no suffix applies; spaces or tabs between
        // number and unit become part of the suffixed token's Text.
        int afterNumber = _pos;
        while (Peek(0) is ' ' or '\t')
        {
            _pos++;
        }

        if (char.IsLetter(Peek(0)))
        {
            string word = ReadWord();
            if (ReservedWords.DurationUnits.Contains(word))
            {
                Add(TokenKind.Duration, _text[start.._pos], start, number, word);
                return;
            }

            // Keywords, type names and format names are never taken as a unit, so such a word
            // after a number is lexed again as its own token.
            if (!ReservedWords.IsKeyword(word) && !ReservedWords.IsType(word) && !ReservedWords.IsFormat(word))
            {
                // Exactly three uppercase ASCII letters make money: "12 USD" gives Value "12" and
                // Unit "USD", while "12 usd" becomes a quantity.
                if (word.Length == 3 && word.All(char.IsAsciiLetterUpper))
                {
                    Add(TokenKind.Money, _text[start.._pos], start, number, word);
                    return;
                }

                // Compound units join without spaces: m/s, kg*m/s^2, m*s^-2. A number after '/'
                // or '*' is a divisor, not a unit: "6 m/2" is 3 m.
                int unitStart = _pos - word.Length;
                // Take "9.8 m/s^2": after "m", '/' followed by 's' reads "s", then '^' followed by
                // '2' reads "2", so Unit is "m/s^2". For "^-2" the step of 2 skips both '^' and
                // '-', and ReadWord then takes the digits.
                while ((Peek(0) is '/' or '*' or '·' && char.IsLetter(Peek(1)))
                    || (Peek(0) == '^' && (char.IsAsciiDigit(Peek(1)) || (Peek(1) == '-' && char.IsAsciiDigit(Peek(2))))))
                {
                    _pos += Peek(1) == '-' ? 2 : 1;
                    ReadWord();
                }

                Add(TokenKind.Quantity, _text[start.._pos], start, number, _text[unitStart.._pos]);
                return;
            }
        }

        // No suffix applies: the position rewinds past any spaces and the word just read, so the
        // Number token holds only the number and the word is lexed again.
        _pos = afterNumber;
        Add(TokenKind.Number, number, start);
    }

    private string ReadNumber()
    {
        int start = _pos;
        while (char.IsAsciiDigit(Peek(0)))
        {
            _pos++;
        }

        // A '.' belongs to the number only with a digit after it, so "2.x" stops at "2" and leaves
        // the '.' to become Dot.
        if (Peek(0) == '.' && char.IsAsciiDigit(Peek(1)))
        {
            _pos++;
            while (char.IsAsciiDigit(Peek(0)))
            {
                _pos++;
            }
        }

        // An exponent needs a digit, or a sign and a digit, after the 'e'. The step of 2 takes the
        // 'e' and that first character, as in "1e+5" or "3E7".
        if (Peek(0) is 'e' or 'E'
            && (char.IsAsciiDigit(Peek(1)) || (Peek(1) is '+' or '-' && char.IsAsciiDigit(Peek(2)))))
        {
            _pos += 2;
            while (char.IsAsciiDigit(Peek(0)))
            {
                _pos++;
            }
        }

        return _text[start.._pos];
    }

    private string ReadWord()
    {
        int start = _pos;
        // Digits and underscores continue a word, so "x2" and "unit_3" each lex as one word.
        while (char.IsLetterOrDigit(Peek(0)) || Peek(0) == '_')
        {
            _pos++;
        }

        return _text[start.._pos];
    }

    /// <summary>
    /// Returns '\0' past the end. '\0' fails every digit, letter and symbol test here, so lookahead
    /// needs no bounds checks.
    /// </summary>
    private char Peek(int offset) => _pos + offset < _text.Length ? _text[_pos + offset] : '\0';

    private int LineEnd()
    {
        // The end offset excludes the newline; when no newline is left, the line runs to the end
        // of the text.
        int end = _text.IndexOf('\n', _pos);
        return end < 0 ? _text.Length : end;
    }

    /// <summary>
    /// Column is 1-based from the current line start; value and unit are set only for literals that
    /// carry a number and a suffix.
    /// </summary>
    private void Add(TokenKind kind, string text, int start, string? value = null, string? unit = null)
        => _tokens.Add(new Token { Kind = kind, Text = text, Line = _line, Column = start - _lineStart + 1, Value = value, Unit = unit });

    /// <summary>
    /// The span covers the length of the offending text on the current line, and the dictionary
    /// carries that text and a detail message.
    /// </summary>
    private void Report(string code, int start, string text, string detail)
        => Diagnostics.Add(new Diagnostic(
            Severity.Error,
            code,
            new SourceSpan(_line, start - _lineStart + 1, text.Length),
            new Dictionary<string, string> { ["text"] = text, ["detail"] = detail }));
}
