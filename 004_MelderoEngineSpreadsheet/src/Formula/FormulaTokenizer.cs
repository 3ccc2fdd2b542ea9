namespace Meldero.Engine.Spreadsheet.Formula;

/// <summary>
/// Lexer for the column-letter + 1-based-row notation. Turns a formula body (text with the
/// leading <c>=</c> already stripped) into a token sequence in a single index-advancing
/// pass, with no backtracking and no regex.
/// <para>
/// At each position the lexer recognizes, in order: punctuation, the #REF! sentinel, a string
/// literal, a quoted sheet reference, an operator, a number, and a cell/range reference or
/// identifier. Whitespace is skipped. A cell followed by <c>:</c> and a second cell is one
/// range token (<c>A1:A3</c>, <c>$A$1:$B3</c>). Absolute <c>$</c> markers are kept in the
/// reference text. A reference the core cannot evaluate, such as a cross-sheet
/// <c>Sheet2!A1</c> or a defined name <c>MyName</c>, still lexes here.
/// </para>
/// </summary>
internal sealed class FormulaTokenizer
{
    private readonly string _src;
    /// <summary>
    /// Next unread index. Each Lex method starts on its token's first character and returns just
    /// past the token.
    /// </summary>
    private int _pos;

    public FormulaTokenizer(string formulaBody)
    {
        // The formula body without its '='. All token positions are offsets into it.
        _src = formulaBody ?? throw new ArgumentNullException(nameof(formulaBody));
        _pos = 0;
    }

    /// <summary>Tokenize the whole body, appending a terminal <see cref="FormulaTokenKind.End"/> token.</summary>
    public List<FormulaToken> Tokenize()
    {
        var tokens = new List<FormulaToken>();
        while (true)
        {
            SkipWhitespace();
            if (_pos >= _src.Length)
            {
                // The End token sits at the body length with zero length, so even an empty body
                // yields one token.
                tokens.Add(new FormulaToken(FormulaTokenKind.End, string.Empty, _pos, 0));
                return tokens;
            }

            // Order matters here. A '.' starts a number only before a digit, so ".5" lexes and a
            // lone '.' is rejected. A '!' that reaches the operator branch is never a sheet
            // separator, because the reference lexers consume their own.
            var c = _src[_pos];
            if (c == '(') { tokens.Add(new FormulaToken(FormulaTokenKind.LeftParen, "(", _pos, 1)); _pos++; }
            else if (c == ')') { tokens.Add(new FormulaToken(FormulaTokenKind.RightParen, ")", _pos, 1)); _pos++; }
            else if (c == ',') { tokens.Add(new FormulaToken(FormulaTokenKind.Comma, ",", _pos, 1)); _pos++; }
            else if (c == '[') { tokens.Add(new FormulaToken(FormulaTokenKind.LeftBracket, "[", _pos, 1)); _pos++; }
            else if (c == ']') { tokens.Add(new FormulaToken(FormulaTokenKind.RightBracket, "]", _pos, 1)); _pos++; }
            else if (c == '#') { tokens.Add(LexRefError()); }
            else if (c == '"') { tokens.Add(LexString()); }
            else if (c == '\'') { tokens.Add(LexQuotedQualifiedReference()); }
            else if (IsOperatorStart(c)) { tokens.Add(LexOperator()); }
            else if (char.IsAsciiDigit(c) || (c == '.' && PeekIsDigit(_pos + 1))) { tokens.Add(LexNumber()); }
            else if (c == '$' || char.IsAsciiLetter(c)) { tokens.Add(LexReferenceOrIdentifier()); }
            else { throw new FormulaLexException($"unexpected character '{c}'", _pos); }
        }
    }

    private void SkipWhitespace()
    {
        while (_pos < _src.Length && char.IsWhiteSpace(_src[_pos]))
            _pos++;
    }

    private bool PeekIsDigit(int at) => at < _src.Length && char.IsAsciiDigit(_src[at]);

    /// <summary>
    /// <c>#REF!</c>, the structural-deletion sentinel. Matched case-insensitively.
    /// </summary>
    private FormulaToken LexRefError()
    {
        var start = _pos;
        const string sentinel = "#REF!";
        // The length check keeps Substring inside a short body such as "#RE". The token text is
        // always upper-case, whatever case was written.
        if (_pos + sentinel.Length <= _src.Length &&
            string.Equals(_src.Substring(_pos, sentinel.Length), sentinel, StringComparison.OrdinalIgnoreCase))
        {
            _pos += sentinel.Length;
            return new FormulaToken(FormulaTokenKind.RefError, sentinel, start, sentinel.Length);
        }

        throw new FormulaLexException("'#' is only valid as the #REF! sentinel", start);
    }

    /// <summary>A double-quoted string literal with <c>""</c> as the escaped-quote form.</summary>
    private FormulaToken LexString()
    {
        var start = _pos;
        _pos++; // opening quote
        var sb = new System.Text.StringBuilder();
        while (_pos < _src.Length)
        {
            var ch = _src[_pos];
            if (ch == '"')
            {
                // A doubled quote is one literal quote. The source "a""b" gives the value a"b and
                // a token length of 6.
                if (_pos + 1 < _src.Length && _src[_pos + 1] == '"')
                {
                    sb.Append('"');
                    _pos += 2;
                    continue;
                }

                _pos++; // closing quote
                return new FormulaToken(FormulaTokenKind.String, sb.ToString(), start, _pos - start);
            }

            sb.Append(ch);
            _pos++;
        }

        throw new FormulaLexException("unterminated string literal", start);
    }

    private static bool IsOperatorStart(char c) =>
        c is '+' or '-' or '*' or '/' or '^' or '<' or '>' or '=' or '!';

    /// <summary>
    /// Operators: <c>+ - * / ^ = &lt; &gt;</c> and the comparisons
    /// <c>&lt;= &gt;= &lt;&gt; !=</c>. <c>&lt;&gt;</c> is normalized to <c>!=</c>.
    /// Two-character operators are matched longest-first.
    /// </summary>
    private FormulaToken LexOperator()
    {
        var start = _pos;
        char c = _src[_pos];
        // At end of input next is '\0', which matches no second character, so a trailing '<' is a
        // one-character operator.
        char next = _pos + 1 < _src.Length ? _src[_pos + 1] : '\0';

        switch (c)
        {
            case '<':
                if (next == '=') { _pos += 2; return new FormulaToken(FormulaTokenKind.Operator, "<=", start, 2); }
                // '<>' is emitted as "!=", so later stages see one spelling for inequality. The
                // token length stays 2.
                if (next == '>') { _pos += 2; return new FormulaToken(FormulaTokenKind.Operator, "!=", start, 2); }
                break;
            case '>':
                if (next == '=') { _pos += 2; return new FormulaToken(FormulaTokenKind.Operator, ">=", start, 2); }
                break;
            case '!':
                if (next == '=') { _pos += 2; return new FormulaToken(FormulaTokenKind.Operator, "!=", start, 2); }
                throw new FormulaLexException("unexpected '!'", start);
        }

        // Every other operator is one character, so "==" lexes as two '=' tokens.
        _pos++;
        return new FormulaToken(FormulaTokenKind.Operator, c.ToString(), start, 1);
    }

    /// <summary>
    /// Numbers: <c>123</c>, <c>3.14</c>, <c>.5</c>. These are digits with at most one
    /// decimal point.
    /// </summary>
    private FormulaToken LexNumber()
    {
        var start = _pos;
        // No sign or exponent is read. '-' is a separate operator, and "1e5" does not lex as one
        // number.
        ConsumeDigitsAndPoint();

        return new FormulaToken(FormulaTokenKind.Number, _src.Substring(start, _pos - start), start, _pos - start);
    }

    private void ConsumeDigitsAndPoint()
    {
        bool sawPoint = false;
        while (_pos < _src.Length)
        {
            var ch = _src[_pos];
            if (char.IsAsciiDigit(ch))
            {
                _pos++;
                continue;
            }

            // A second point ends the number. "1.2.3" lexes as 1.2 then .3, and "1." keeps its
            // trailing point.
            if (ch == '.' && !sawPoint)
            {
                sawPoint = true;
                _pos++;
                continue;
            }

            break;
        }
    }

    /// <summary>
    /// A run starting with a letter or <c>$</c> can be one of these:
    /// <list type="bullet">
    /// <item>an identifier with <c>_</c> right after its letters;</item>
    /// <item>a generic identifier (letters without a row, or letters and digits followed by
    /// more letters);</item>
    /// <item>an unquoted <c>Sheet!</c> prefix;</item>
    /// <item>a cell such as <c>$A$1</c>;</item>
    /// <item>a range such as <c>A1:A3</c>.</item>
    /// </list>
    /// </summary>
    private FormulaToken LexReferenceOrIdentifier()
    {
        var start = _pos;

        // A leading '$' marks an absolute column, so every identifier and bare-sheet path below
        // requires it to be absent.
        bool leadingDollar = _src[_pos] == '$';
        if (leadingDollar)
            _pos++;

        int letterStart = _pos;
        while (_pos < _src.Length && char.IsAsciiLetter(_src[_pos]))
            _pos++;

        // '$' not followed by a column letter: a lone dollar is not a valid token.
        if (_pos == letterStart)
            throw new FormulaLexException("'$' must precede a column letter", start);

        // Letters directly followed by '_' can only be an identifier.
        if (!leadingDollar && _pos < _src.Length && _src[_pos] == '_')
        {
            while (_pos < _src.Length && (char.IsAsciiLetterOrDigit(_src[_pos]) || _src[_pos] == '_'))
                _pos++;

            if (_pos < _src.Length && _src[_pos] == '!')
                return LexBareQualifiedReference(start, _src.Substring(letterStart, _pos - letterStart));

            return new FormulaToken(FormulaTokenKind.Identifier, _src.Substring(letterStart, _pos - letterStart), start, _pos - start);
        }

        int lettersEnd = _pos;
        bool rowDollar = _pos < _src.Length && _src[_pos] == '$';
        // The row is scanned with the local p, so _pos can go back to the letters if the run turns
        // out to be an identifier.
        int p = rowDollar ? _pos + 1 : _pos;
        int digitStart = p;
        while (p < _src.Length && char.IsAsciiDigit(_src[p]))
            p++;

        bool hasRow = p > digitStart;
        // Letters, then digits, then a letter or '_' form a name and not a cell, so "A1B" is an
        // identifier.
        bool continuesAsIdentifier = !leadingDollar && !rowDollar && hasRow &&
            p < _src.Length && (char.IsAsciiLetter(_src[p]) || _src[p] == '_');

        if (!hasRow || continuesAsIdentifier)
        {
            // A '$' marker means a cell was meant, so "$A" and "A$" fail here instead of becoming
            // identifiers.
            if (rowDollar || leadingDollar)
                throw new FormulaLexException("incomplete cell reference (missing row number)", start);

            // Non-$-anchored run: identifier chars are letters, digits, underscore.
            _pos = lettersEnd;
            while (_pos < _src.Length && (char.IsAsciiLetterOrDigit(_src[_pos]) || _src[_pos] == '_'))
                _pos++;

            // A plain name followed by '!' is an unquoted sheet prefix, as in "Data!B2".
            if (_pos < _src.Length && _src[_pos] == '!')
                return LexBareQualifiedReference(start, _src.Substring(letterStart, _pos - letterStart));

            return new FormulaToken(FormulaTokenKind.Identifier, _src.Substring(letterStart, _pos - letterStart), start, _pos - start);
        }

        // Sheet1!A1 without quotes: the sheet name itself looks like a cell.
        if (!leadingDollar && !rowDollar && p < _src.Length && _src[p] == '!')
        {
            _pos = p;
            return LexBareQualifiedReference(start, _src.Substring(letterStart, _pos - letterStart));
        }

        _pos = p;
        var cell = _src.Substring(start, _pos - start);
        if (!Model.CellAddress.TryParse(cell, out _, out var cellErr))
            throw new FormulaLexException(cellErr ?? $"'{cell}' is not a valid cell reference", start);

        // Range form: A1:B3, which becomes a single token.
        var save = _pos;
        SkipWhitespace();
        // Spaces around ':' are allowed. "A1 : B3" becomes the text "A1:B3", while the length
        // still covers all 7 source characters.
        if (_pos < _src.Length && _src[_pos] == ':')
        {
            _pos++;
            SkipWhitespace();
            // A missing end cell is reported just after the ':' and its spaces.
            var endStart = _pos;
            var end = TryConsumeCellReferenceSpan();
            if (end is null)
                throw new FormulaLexException("range is missing its end cell reference", endStart, FormulaParseErrorCause.MalformedRange);

            var rangeText = cell + ":" + end;
            var parsedRange = Model.CellRange.TryParse(rangeText, out _, out var rangeErr);
            if (!parsedRange)
                throw new FormulaLexException(rangeErr ?? $"'{rangeText}' is not a valid range", start, FormulaParseErrorCause.MalformedRange);

            return new FormulaToken(FormulaTokenKind.Range, rangeText, start, _pos - start);
        }

        _pos = save;
        return new FormulaToken(FormulaTokenKind.CellRef, cell, start, cell.Length);
    }

    /// <summary>
    /// Handles a <c>Sheet!</c> prefix on an identifier that matched the unquoted path. It lexes
    /// the cell reference that follows, range-aware, as a
    /// <see cref="FormulaTokenKind.QualifiedCellRef"/> or
    /// <see cref="FormulaTokenKind.QualifiedRange"/> token.
    /// </summary>
    private FormulaToken LexBareQualifiedReference(int start, string sheetName)
    {
        // Skip the '!' separator.
        _pos++;

        // start still points at the sheet name, so the token span covers the name and the '!'.
        return LexCellOrRangeAfterSeparator(start, sheetName);
    }

    /// <summary>
    /// The quoted counterpart: <c>'Sheet Name'!A1</c>. Called when <see cref="Tokenize"/> sees a
    /// leading quote (0x27). A doubled <c>''</c> is a literal single quote, as in Excel quoted
    /// names.
    /// </summary>
    /// <exception cref="FormulaLexException">Unterminated quote, empty sheet name, missing '!',
    /// or invalid cell reference after the separator.</exception>
    private FormulaToken LexQuotedQualifiedReference()
    {
        var start = _pos;
        _pos++; // opening single quote

        var sb = new System.Text.StringBuilder();
        while (_pos < _src.Length)
        {
            var ch = _src[_pos];
            if (ch == '\'')
            {
                // A doubled single quote is a literal quote, so 'It''s'!A1 names the sheet It's.
                if (_pos + 1 < _src.Length && _src[_pos + 1] == '\'')
                {
                    sb.Append('\'');
                    _pos += 2;
                    continue;
                }

                _pos++; // closing quote
                // Must be followed by '!'.
                if (_pos >= _src.Length || _src[_pos] != '!')
                    throw new FormulaLexException("a quoted sheet name must be followed by '!' and a cell reference", start);
                _pos++; // consume '!'

                // No space may separate the closing quote from '!'. The empty-name check runs
                // after the '!' check, so ''!A1 reports the empty name.
                var sheetOk = sb.Length;
                if (sheetOk == 0)
                    throw new FormulaLexException("sheet name is empty", start);

                return LexCellOrRangeAfterSeparator(start, sb.ToString());
            }

            sb.Append(ch);
            _pos++;
        }

        throw new FormulaLexException("unterminated quoted sheet name", start);
    }

    /// <summary>
    /// Consumes a cell reference at the current position and checks for a trailing
    /// <c>:ref2</c> range. Returns a <c>QualifiedCellRef</c> or <c>QualifiedRange</c> token.
    /// The caller must skip the <c>!</c> separator before calling this.
    /// </summary>
    private FormulaToken LexCellOrRangeAfterSeparator(int start, string sheetName)
    {
        // The cell must follow '!' directly, because the span scan skips no whitespace.
        var cell1Start = _pos;
        var cell1 = TryConsumeCellReferenceSpan();
        if (cell1 is null)
            throw new FormulaLexException($"'{sheetName}!' must be followed by a cell reference", cell1Start);

        // Check for ':' after optional whitespace.
        int savePos = _pos;
        SkipWhitespace();
        if (_pos < _src.Length && _src[_pos] == ':')
        {
            _pos++;
            SkipWhitespace();

            // ref2 must not have a sheet prefix (3-D ranges are unsupported).
            int ref2Start = _pos;
            // A quote after ':' can only open a second sheet name.
            if (_pos < _src.Length && _src[_pos] == '\'')
                throw new FormulaLexException("3-D ranges (Sheet1:Sheet2!A1) are not supported", start, FormulaParseErrorCause.MalformedRange);

            var cell2 = TryConsumeCellReferenceSpan();
            if (cell2 is null)
                throw new FormulaLexException("cross-sheet range is missing its end cell reference", ref2Start, FormulaParseErrorCause.MalformedRange);

            // If the second ref has a '!', it is a 3-D range.
            if (_pos < _src.Length && _src[_pos] == '!')
                throw new FormulaLexException("3-D ranges (Sheet1:Sheet2!A1) are not supported", start, FormulaParseErrorCause.MalformedRange);

            var rangeText = cell1 + ":" + cell2;
            if (!Model.CellRange.TryParse(rangeText, out var parsedRange, out var rangeErr))
                throw new FormulaLexException(rangeErr ?? "invalid cross-sheet range", start, FormulaParseErrorCause.MalformedRange);

            var range = new Model.QualifiedRangeReference(sheetName, parsedRange);
            // The text is the canonical ToText form, not the source slice. The span still runs
            // from the sheet name, or its opening quote, through the last cell.
            return new FormulaToken(
                FormulaTokenKind.QualifiedRange,
                range.ToText(),
                start, _pos - start);
        }

        // No range, just a cell reference.
        _pos = savePos;

        // A '!' right after the cell marks another sheet prefix, which is rejected.
        if (_pos < _src.Length && _src[_pos] == '!')
            throw new FormulaLexException("3-D ranges (Sheet1:Sheet2!A1) are not supported", start, FormulaParseErrorCause.General);

        // Parse the cell reference without the sheet prefix.
        if (!Model.CellAddress.TryParse(cell1, out var address, out var cellErr))
            throw new FormulaLexException(cellErr ?? "invalid cross-sheet cell reference", start, FormulaParseErrorCause.General);

        var cellRef = new Model.QualifiedCellReference(sheetName, address);
        return new FormulaToken(
            FormulaTokenKind.QualifiedCellRef,
            cellRef.ToText(),
            start, _pos - start);
    }

    /// <summary>
    /// Consumes a cell reference <i>span</i> at the current position, with absolute markers
    /// allowed, and returns its text. Returns <c>null</c> and leaves the position unchanged if
    /// the text here is not a cell. The span is validated with
    /// <see cref="Model.CellAddress.TryParse(string, out Model.CellAddress, out string)"/>.
    /// </summary>
    private string? TryConsumeCellReferenceSpan()
    {
        var start = _pos;
        // Scanning uses the local p and commits to _pos only after validation, so a failed attempt
        // consumes nothing.
        int p = _pos;

        if (p < _src.Length && _src[p] == '$')
            p++;
        int letterStart = p;
        while (p < _src.Length && char.IsAsciiLetter(_src[p]))
            p++;
        if (p == letterStart)
            return null;

        if (p < _src.Length && _src[p] == '$')
            p++;
        int digitStart = p;
        while (p < _src.Length && char.IsAsciiDigit(_src[p]))
            p++;
        if (p == digitStart)
            return null;

        var text = _src[start..p];
        if (!Model.CellAddress.TryParse(text, out _, out _))
            return null;

        _pos = p;
        return text;
    }
}
