/*
 * Turns a token list into a CalcDocument by recursive descent, keeping one cursor (_i) that every
 * parse method moves forward through the Check, Match and Expect helpers. ParseDocument reads an
 * optional SEQUENCE header, then ParseBlock reads lines and ParseLine hands each one to
 * ParseStatement, which dispatches on the leading keyword or falls back to an expression with an
 * optional -> assignment. Expressions descend a precedence ladder from OR through AND, NOT,
 * comparison, sum, product, power, unary minus, AS coercion and postfix suffixes down to
 * primaries. Syntax errors are thrown as ParseException, caught per line, recorded in the shared
 * diagnostic list and skipped to the next newline, so one bad line does not stop the rest of the
 * file.
 */
using Meldero.Language.Church.Ast;
using Meldero.Language.Church.Tokenizer;

namespace Meldero.Language.Church.Parser;

/// <summary>Recursive-descent parser from token stream to AST. §4.4.</summary>
public sealed class CatenaParser
{
    /// <summary>
    /// Token stream being parsed; the helpers index it directly, so it relies on ending with an Eof
    /// token at which the parse loops stop.
    /// </summary>
    private readonly List<Token> _tokens;
    /// <summary>
    /// Lexer diagnostics copied in by the constructor, followed by parser diagnostics in the order
    /// found; the same list is exposed through Diagnostics and handed to the document.
    /// </summary>
    private readonly List<Diagnostic> _diagnostics;
    /// <summary>
    /// Cursor into _tokens pointing at the current token; it moves forward, except where
    /// ParseOutput resets it to re-read a line.
    /// </summary>
    private int _i;

    /// <summary>
    /// A null token list throws at once, while a null diagnostic sequence just starts an empty
    /// list.
    /// </summary>
    public CatenaParser(List<Token> tokens, IEnumerable<Diagnostic>? lexerDiagnostics = null)
    {
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _diagnostics = lexerDiagnostics == null ? new List<Diagnostic>() : new List<Diagnostic>(lexerDiagnostics);
    }

    /// <summary>
    /// Live view of the list being filled; read it after ParseDocument for the full set.
    /// </summary>
    public IReadOnlyList<Diagnostic> Diagnostics => _diagnostics;

    /// <summary>Parses a full source text into a document.</summary>
    public CalcDocument ParseDocument()
    {
        var doc = new CalcDocument();
        // Only newlines are skipped here, so SEQUENCE must be the first non-newline token for the
        // file to be read as a sequence; a leading comment line makes it a plain script.
        SkipNewlines();
        bool isSeq = CheckKeyword("SEQUENCE");
        if (isSeq)
        {
            // A header error is reported like a statement's, and parsing goes on at the next line.
            try { ParseSequenceHeader(doc); }
            catch (ParseException ex) { _diagnostics.Add(ex.Diagnostic); SynchronizeToNewline(); }
        }

        // For a sequence, the top-level block stops at END so the closing keyword can be checked
        // below; for a plain script END is not a terminator and is passed to ParseLine like any
        // other line.
        doc.Body = ParseBlock(isTopLevel: true, terminatesOnEnd: isSeq);

        // Sequence files end with an END keyword.
        if (isSeq && CheckKeyword("END"))
        {
            // The check runs only when END is present; after it one newline and any blank lines
            // are allowed, and anything else adds a syntax error without stopping the parse.
            ExpectKeyword("END");
            if (Check(TokenKind.Newline)) Advance();
            SkipNewlines();
            if (!Check(TokenKind.Eof))
            {
                var tok = Current;
                _diagnostics.Add(Error("E1004-SYNTAX-ERROR", $"unexpected content after the closing END: '{tok.Text}'", tok).Diagnostic);
            }
        }

        // The document holds the same list instance as Diagnostics, so both show lexer and parser
        // diagnostics.
        doc.ParseDiagnostics = _diagnostics;
        return doc;
    }

    /// <summary>
    /// Reads SEQUENCE name [(param [AS type], ...)] and the line end; SEQUENCE loan(rate, years)
    /// adds two parameters with null AsType, and empty parentheses add none. Errors are thrown for
    /// ParseDocument to record.
    /// </summary>
    private void ParseSequenceHeader(CalcDocument doc)
    {
        ExpectKeyword("SEQUENCE");
        doc.SequenceName = ExpectIdentifierName();
        if (Match(TokenKind.LParen))
        {
            if (!Check(TokenKind.RParen))
            {
                do
                {
                    string pname = ExpectIdentifierName();
                    string? ptype = null;
                    // The parameter type is optional. It must be a known type name, or the header
                    // reports an error.
                    if (MatchKeyword("AS")) ptype = ExpectTypeName();
                    doc.Parameters.Add(new CalcParameter { Name = pname, AsType = ptype });
                } while (Match(TokenKind.Comma));
            }
            Expect(TokenKind.RParen);
        }
        ExpectNewline();
    }

    /// <summary>
    /// Collects statements until Eof or a terminator and leaves the terminator unconsumed for the
    /// caller. Nested blocks stop at END or OTHERWISE; the top level stops at END only for a
    /// sequence and never at OTHERWISE. Lines that fail yield null from ParseLine and are left out.
    /// </summary>
    private List<CalcStatement> ParseBlock(bool isTopLevel, bool terminatesOnEnd = false)
    {
        var body = new List<CalcStatement>();
        while (!Check(TokenKind.Eof))
        {
            // Blank lines and comment-only lines are handled before each statement, and comment
            // lines become CommentStmt entries in this body.
            SkipBlankLines(body, isTopLevel);
            if (Check(TokenKind.Eof)) break;

            // Terminate on END (nested blocks, or a sequence's top level) or OTHERWISE (inside branches).
            if ((!isTopLevel || terminatesOnEnd) && CheckKeyword("END"))
                break;
            if (!isTopLevel && CheckKeyword("OTHERWISE"))
                break;

            var stmt = ParseLine();
            if (stmt != null) body.Add(stmt);
        }
        return body;
    }

    /// <summary>Skip NEWLINE tokens between statements, preserving blank-line gaps.</summary>
    private void SkipBlankLines(List<CalcStatement> body, bool isTopLevel)
    {
        while (true)
        {
            if (Check(TokenKind.Newline))
            {
                Advance();
            }
            else if (Check(TokenKind.Comment)
                && PeekNext().Kind is TokenKind.Newline or TokenKind.Eof)
            {
                // Comment-only line: preserved as a standalone comment statement (§4.1.3).
                var c = Advance();
                // Text and CommentText both get the comment text; position "above" marks a comment
                // on its own line, as opposed to the "trailing" comments set in ParseLine.
                body.Add(new CommentStmt { Text = c.Text, SourceLine = c.Line, CommentText = c.Text, CommentPosition = "above" });
                // The comment line's newline is consumed here; at Eof there is none.
                if (Check(TokenKind.Newline)) Advance();
            }
            else
            {
                break;
            }
        }
    }

    /// <summary>
    /// Parses one statement line and stamps it with the position of its first token. A trailing
    /// comment is attached to the statement, then the line must end. On a ParseException the
    /// diagnostic is recorded, the rest of the line is skipped and null is returned.
    /// </summary>
    private CalcStatement? ParseLine()
    {
        // Captured before parsing because the statement parsers move the cursor.
        int line = Current.Line, col = Current.Column;
        try
        {
            var stmt = ParseStatement();
            stmt.SourceLine = line;
            stmt.SourceColumn = col;
            // Trailing comment after a statement (§4.1.3).
            if (Check(TokenKind.Comment))
            {
                var c = Advance();
                stmt.CommentText = c.Text;
                stmt.CommentPosition = "trailing";
            }
            if (!Check(TokenKind.Eof))
                ExpectNewline();
            return stmt;
        }
        catch (ParseException ex)
        {
            // An error from anywhere below lands here, including one in a block header such as an
            // IF condition; the header line is then dropped and its body lines are read as
            // statements of the enclosing block.
            _diagnostics.Add(ex.Diagnostic);
            // The newline itself is left for SkipBlankLines in ParseBlock to consume.
            SynchronizeToNewline();
            return null;
        }
    }

    /// <summary>
    /// Dispatches on the first keyword, matched case-insensitively. Keywords not listed here, such
    /// as NOT, ANS, ALL or SUM, fall through to expression parsing, as do all non-keyword starts.
    /// </summary>
    private CalcStatement ParseStatement()
    {
        if (Check(TokenKind.Keyword))
        {
            switch (Current.Text.ToUpperInvariant())
            {
                case "IF": return ParseIf();
                case "UNLESS": return ParseUnless();
                case "REPEAT": return ParseRepeat();
                case "FOR": return ParseForEach();
                case "WHEN": return ParseWhen();
                case "CHECK": return ParseCheck();
                // BREAK and CONTINUE take no operands; anything after them must be a comment or
                // the line end, which ParseLine checks.
                case "BREAK": Advance(); return new BreakStmt();
                case "CONTINUE": Advance(); return new ContinueStmt();
                case "JUMP": return ParseJump();
                case "CHECKPOINT": return ParseCheckpoint();
                case "CALL": return ParseCall();
                case "RETURN": return ParseReturn();
                case "ESET": return ParseESet();
                case "PROMPT": return ParsePrompt();
                case "DISPLAY": return ParseOutput(OutputKind.Display);
                case "PRINT": return ParseOutput(OutputKind.Print);
                case "OUT": return ParseOutput(OutputKind.Out);
                // At statement start API and CURRENCY take their statement forms; inside an
                // expression ParseKeywordPrimary reads them as calls.
                case "API": return ParseApi();
                case "CURRENCY": return ParseCurrency();
                case "STO": return ParseSto();
                case "RCL": return ParseRcl();
            }
        }
        return ParseExpressionOrAssignment();
    }

    /// <summary>
    /// Reads expr, or expr -&gt; target[index] AS name; a + b -&gt; total gives an AssignmentStmt
    /// with no index and no coercion. Without an arrow the expression stands alone as an
    /// ExpressionStmt.
    /// </summary>
    private CalcStatement ParseExpressionOrAssignment()
    {
        var expr = ParseExpression();

        // Assignment: expression -> lvalue [AS type/format].
        if (Match(TokenKind.Arrow))
        {
            var (target, targetIndex) = ParseLvalue();
            string? asTarget = null; string? asKind = null;
            // Unlike the AS inside expressions, this one has no lookahead: the word after it must
            // name a type or format or the line errors.
            if (MatchKeyword("AS"))
            {
                var c = ParseCoercionTarget();
                asTarget = c.target; asKind = c.kind;
            }
            return new AssignmentStmt { Expression = expr, Target = target, TargetIndex = targetIndex, AsTarget = asTarget, AsKind = asKind };
        }
        return new ExpressionStmt { Expression = expr };
    }

    /// <summary>
    /// Assignment target: a bare identifier with at most one [index]. A keyword gets the
    /// reserved-word code so the diagnostic names it; other tokens get a plain syntax error.
    /// </summary>
    private (IdentifierExpr target, CalcExpression? index) ParseLvalue()
    {
        var tok = Current;
        if (Check(TokenKind.Keyword))
            throw Error("E1005-RESERVED-KEYWORD", $"'{tok.Text}' is a reserved word", tok);
        if (!Check(TokenKind.Identifier))
            throw Error("E1004-SYNTAX-ERROR", "expected an identifier after ->", tok);
        Advance();
        var target = new IdentifierExpr { Name = tok.Text, Span = tok.Span };

        if (Match(TokenKind.LBracket))
        {
            var idx = ParseExpression();
            Expect(TokenKind.RBracket);
            return (target, idx);
        }
        return (target, null);
    }

    /// <summary>
    /// IF cond, line end, a body that stops at OTHERWISE or END, an optional OTHERWISE clause, then
    /// exactly one END, shared by any OTHERWISE IF chain below.
    /// </summary>
    private IfStmt ParseIf()
    {
        ExpectKeyword("IF");
        var cond = ParseExpression();
        ExpectNewline();
        var thenBody = ParseBlock(isTopLevel: false);
        List<CalcStatement>? otherwise = null;
        if (CheckKeyword("OTHERWISE"))
            otherwise = ParseOtherwise();
        ExpectKeyword("END");
        return new IfStmt { Condition = cond, ThenBody = thenBody, OtherwiseBody = otherwise };
    }

    /// <summary>Parses an <c>OTHERWISE</c> clause, recognising <c>OTHERWISE IF</c> as a nested
    /// conditional (§4.2.3) that shares a single <c>END</c> with its parent. Returns the
    /// clause body — a single nested <c>IfStmt</c> for the <c>OTHERWISE IF</c> form.</summary>
    private List<CalcStatement> ParseOtherwise()
    {
        ExpectKeyword("OTHERWISE");
        if (CheckKeyword("IF"))
        {
            ExpectKeyword("IF");
            var cond = ParseExpression();
            ExpectNewline();
            var thenBody = ParseBlock(isTopLevel: false);
            List<CalcStatement>? nextOtherwise = null;
            if (CheckKeyword("OTHERWISE"))
                nextOtherwise = ParseOtherwise();      // chains deeper; shares the single END
            // For IF a ... OTHERWISE IF b ... OTHERWISE ... END, the outer IfStmt's else body is a
            // one-item list holding IfStmt(b), whose else body is the final block; the nested node
            // takes its line from its condition because it never passes through ParseLine.
            return new List<CalcStatement>
            {
                new IfStmt { Condition = cond, ThenBody = thenBody, OtherwiseBody = nextOtherwise, SourceLine = cond.Span.Line }
            };
        }
        // Plain OTHERWISE: the rest of its line must be empty, and the body runs up to END, which
        // ParseIf consumes.
        ExpectNewline();
        return ParseBlock(isTopLevel: false);
    }

    /// <summary>
    /// UNLESS has no OTHERWISE clause: its body stops at OTHERWISE and the END expectation then
    /// throws.
    /// </summary>
    private IfStmt ParseUnless()
    {
        ExpectKeyword("UNLESS");
        var cond = ParseExpression();
        ExpectNewline();
        var body = ParseBlock(isTopLevel: false);
        ExpectKeyword("END");
        // Desugar UNLESS into IF NOT.
        var notCond = new UnaryExpr { Op = "NOT", Operand = cond, Span = cond.Span };
        return new IfStmt { Condition = notCond, ThenBody = body, OtherwiseBody = null };
    }

    /// <summary>
    /// Four forms after REPEAT: WITH i FROM a TO b, WHILE cond, UNTIL cond, and count TIMES. Any
    /// other start is read as the count expression, so REPEAT 3 TIMES gives a LoopStmt with Count 3
    /// and no index variable.
    /// </summary>
    private CalcStatement ParseRepeat()
    {
        ExpectKeyword("REPEAT");

        // REPEAT WITH var FROM start TO end
        if (MatchKeyword("WITH"))
        {
            string idx = ExpectIdentifierName();
            ExpectKeyword("FROM");
            var from = ParseExpression();
            ExpectKeyword("TO");
            var to = ParseExpression();
            ExpectNewline();
            var body = ParseBlock(isTopLevel: false);
            ExpectKeyword("END");
            // Count is set to the same node as To.
            return new LoopStmt { IndexVar = idx, From = from, To = to, Count = to, Body = body };
        }

        if (MatchKeyword("WHILE"))
        {
            var cond = ParseExpression();
            ExpectNewline();
            var body = ParseBlock(isTopLevel: false);
            ExpectKeyword("END");
            // WHILE and UNTIL share RepeatStmt; the Until flag tells them apart.
            return new RepeatStmt { Condition = cond, Until = false, Body = body };
        }

        if (MatchKeyword("UNTIL"))
        {
            var cond = ParseExpression();
            ExpectNewline();
            var body = ParseBlock(isTopLevel: false);
            ExpectKeyword("END");
            return new RepeatStmt { Condition = cond, Until = true, Body = body };
        }

        // REPEAT <count> TIMES
        var count = ParseExpression();
        ExpectKeyword("TIMES");
        ExpectNewline();
        var timesBody = ParseBlock(isTopLevel: false);
        ExpectKeyword("END");
        return new LoopStmt { Count = count, Body = timesBody };
    }

    /// <summary>
    /// FOR must be followed by EACH. Source and Count are set to the same expression node, with
    /// IsForEach marking the form.
    /// </summary>
    private LoopStmt ParseForEach()
    {
        ExpectKeyword("FOR");
        ExpectKeyword("EACH");
        string varName = ExpectIdentifierName();
        ExpectKeyword("IN");
        var source = ParseExpression();
        ExpectNewline();
        var body = ParseBlock(isTopLevel: false);
        ExpectKeyword("END");
        return new LoopStmt { IsForEach = true, IndexVar = varName, Source = source, Count = source, Body = body };
    }

    /// <summary>
    /// WHEN cond ALWAYS or WHEN cond AS RULE name. A bare WHEN adds an error diagnostic without
    /// throwing, so its body is still parsed and the statement kept with a null rule name, as with
    /// ALWAYS.
    /// </summary>
    private WhenStmt ParseWhen()
    {
        ExpectKeyword("WHEN");
        // ParseAs consumes an AS here only when the following word is a type or format name;
        // otherwise it stays for the checks below.
        var cond = ParseExpression();
        string? ruleName = null;
        if (MatchKeyword("ALWAYS"))
        {
            // unconditional
        }
        else if (MatchKeyword("AS"))
        {
            ExpectKeyword("RULE");
            ruleName = ExpectIdentifierName();
        }
        else
        {
            _diagnostics.Add(new Diagnostic(Severity.Error, "E1004-BARE-WHEN", cond.Span));
        }
        ExpectNewline();
        var body = ParseBlock(isTopLevel: false);
        ExpectKeyword("END");
        return new WhenStmt { Condition = cond, RuleName = ruleName, Action = body };
    }

    /// <summary>
    /// The rule name is optional and must be an identifier; a keyword is not consumed, so the
    /// line-end check in ParseLine then fails.
    /// </summary>
    private CheckStmt ParseCheck()
    {
        ExpectKeyword("CHECK");
        string? name = null;
        if (Check(TokenKind.Identifier))
            name = Advance().Text;
        return new CheckStmt { RuleName = name };
    }

    private JumpStmt ParseJump()
    {
        ExpectKeyword("JUMP");
        ExpectKeyword("TO");
        // Labels must be identifiers; a reserved word reports E1005 through ExpectIdentifierName.
        string label = ExpectIdentifierName();
        return new JumpStmt { Label = label };
    }

    private CheckpointStmt ParseCheckpoint()
    {
        ExpectKeyword("CHECKPOINT");
        string label = ExpectIdentifierName();
        return new CheckpointStmt { Label = label };
    }

    /// <summary>
    /// CALL name(args), CALL name a, b or CALL name, each optionally followed by -&gt; target. The
    /// parenthesised list is chosen whenever '(' follows the name; otherwise bare arguments run
    /// until an arrow, comment or line end.
    /// </summary>
    private CallStmt ParseCall()
    {
        ExpectKeyword("CALL");
        string name = ExpectIdentifierName();
        var args = new List<CalcExpression>();

        if (Match(TokenKind.LParen))
        {
            args = ParseArgList();
            Expect(TokenKind.RParen);
        }
        else if (!Check(TokenKind.Newline) && !Check(TokenKind.Arrow)
              && !Check(TokenKind.Comment) && !Check(TokenKind.Eof))
        {
            args = ParseBareArgList();
        }

        IdentifierExpr? target = null;
        if (Match(TokenKind.Arrow))
        {
            target = ParseTargetIdentifier();
        }
        return new CallStmt { SequenceName = name, Args = args, Target = target };
    }

    /// <summary>
    /// The value is optional: RETURN directly followed by the line end, a comment, Eof or END
    /// yields a null expression.
    /// </summary>
    private ReturnStmt ParseReturn()
    {
        ExpectKeyword("RETURN");
        CalcExpression? expr = null;
        if (!Check(TokenKind.Newline) && !Check(TokenKind.Comment)
            && !Check(TokenKind.Eof) && !CheckKeyword("END"))
        {
            expr = ParseExpression();
        }
        return new ReturnStmt { Expression = expr };
    }

    /// <summary>
    /// ESET name value, both kept as raw token text. The name may be an identifier or a keyword;
    /// the value may also be a Bool or Number token, as in ESET precision 4.
    /// </summary>
    private ESetStmt ParseESet()
    {
        ExpectKeyword("ESET");
        string settingName = ExpectWordText();
        string value = ExpectWordOrNumberText();
        return new ESetStmt { SettingName = settingName, Value = value };
    }

    /// <summary>
    /// PROMPT [(] [text] [)] [AS type] -&gt; target. The prompt text is optional and a '(' requires
    /// its ')'; the arrow and an identifier target are mandatory, so PROMPT "Rate?" -&gt; r sets
    /// PromptText and Target with a null ExpectedType.
    /// </summary>
    private PromptStmt ParsePrompt()
    {
        ExpectKeyword("PROMPT");
        bool hadParen = Match(TokenKind.LParen);
        string? pt = null;
        if (Check(TokenKind.Text))
            pt = Advance().Text;
        if (hadParen)
            Expect(TokenKind.RParen);
        // An optional explicit type: ... [AS <type>] -> target.
        string? expectedType = null;
        if (MatchKeyword("AS"))
            expectedType = ExpectTypeName();
        Expect(TokenKind.Arrow);
        var target = ParseTargetIdentifier();
        return new PromptStmt { PromptText = pt, ExpectedType = expectedType, Target = target };
    }

    /// <summary>
    /// Handles DISPLAY, PRINT and OUT, whose keyword is consumed without re-checking. Further
    /// expressions up to the line end, a comment, ')' or an arrow are folded left into concat
    /// nodes: DISPLAY "a" b c gives concat(concat("a", b), c), carrying the first segment's span.
    /// </summary>
    private OutputStmt ParseOutput(OutputKind kind, bool allowParen = true)
    {
        // Token index of the keyword, kept so the line can be re-read.
        int keyword = _i;
        Advance(); // consume keyword
        bool hadParen = allowParen && Match(TokenKind.LParen);

        var expr = ParseExpression();

        // Extra segments forming a bare concatenation (§4.8.2): e.g.
        //   DISPLAY "Principal: " principal IN ALL_CAPS
        // Parse trailing primaries joined by left-associated concat.
        while (!Check(TokenKind.Newline) && !Check(TokenKind.Comment)
            && !Check(TokenKind.Eof) && !Check(TokenKind.RParen))
        {
            // An arrow ends the segments and is left unconsumed.
            if (Check(TokenKind.Arrow)) break;
            var more = ParseExpression();
            expr = new BinaryExpr { Op = "concat", Left = expr, Right = more, Span = expr.Span };
        }

        if (hadParen)
        {
            Expect(TokenKind.RParen);
            // The leading bracket is the statement's own only when it closes the line; in
            // DISPLAY (a + b) * c it opens the expression, so the line is read again without it.
            if (!Check(TokenKind.Newline) && !Check(TokenKind.Comment) && !Check(TokenKind.Eof))
            {
                // The retry passes allowParen false, so the line is re-read at most once; if the
                // first pass had thrown, ParseLine would already have taken the exception.
                _i = keyword;
                return ParseOutput(kind, allowParen: false);
            }
        }
        return new OutputStmt { Kind = kind, Expression = expr };
    }

    /// <summary>
    /// API [(] "connector", "function" [, arg ...] [)] [-&gt; target]. Connector and function must
    /// be text literals; a comma followed by ')', the line end or Eof ends the list without another
    /// argument. Without a parenthesis, arguments continue as long as commas follow.
    /// </summary>
    private ApiStmt ParseApi()
    {
        ExpectKeyword("API");
        bool hadParen = Match(TokenKind.LParen);
        string connector = ExpectTextLiteral();
        Expect(TokenKind.Comma);
        string function = ExpectTextLiteral();
        var args = new List<CalcExpression>();
        while (Match(TokenKind.Comma))
        {
            if (Check(TokenKind.RParen) || Check(TokenKind.Newline) || Check(TokenKind.Eof))
                break;
            args.Add(ParseExpression());
        }
        if (hadParen)
            Expect(TokenKind.RParen);
        IdentifierExpr? target = null;
        if (Match(TokenKind.Arrow))
            target = ParseTargetIdentifier();
        return new ApiStmt { Connector = connector, Function = function, Args = args, Target = target };
    }

    /// <summary>
    /// Builds the same ApiStmt as API with a fixed connector and function, so later stages see it
    /// as an API call; the arguments are not counted here.
    /// </summary>
    private ApiStmt ParseCurrency()
    {
        ExpectKeyword("CURRENCY");
        bool hadParen = Match(TokenKind.LParen);
        // Bare args use the mini-ArgList: terminated by newline, comment, EOF, or -> (§4.9.4).
        var args = hadParen ? ParseArgList() : ParseBareArgList();
        if (hadParen)
            Expect(TokenKind.RParen);
        IdentifierExpr? target = null;
        if (Match(TokenKind.Arrow))
            target = ParseTargetIdentifier();
        return new ApiStmt { Connector = "currency.cbi", Function = "convert", Args = args, Target = target };
    }

    /// <summary>
    /// STO expr -&gt; slot, or STO -&gt; slot, which stores the current answer as an AnsExpr placed
    /// at the arrow's span. The slot must be an identifier.
    /// </summary>
    private StoStmt ParseSto()
    {
        ExpectKeyword("STO");
        CalcExpression expr;
        if (Check(TokenKind.Arrow))
            expr = new AnsExpr { IsCurrent = true, Span = Current.Span };
        else
            expr = ParseExpression();
        Expect(TokenKind.Arrow);
        string slot = ExpectIdentifierName();
        return new StoStmt { Expression = expr, Slot = slot };
    }

    /// <summary>
    /// RCL slot with an optional -&gt; target; without one only the slot name is recorded.
    /// </summary>
    private RclStmt ParseRcl()
    {
        ExpectKeyword("RCL");
        string slot = ExpectIdentifierName();
        IdentifierExpr? target = null;
        if (Match(TokenKind.Arrow))
            target = ParseTargetIdentifier();
        return new RclStmt { Slot = slot, Target = target };
    }

    // ------------------------------------------------------------------
    // Expression parsing (precedence ladder §4.4.2)
    // ------------------------------------------------------------------

    private CalcExpression ParseExpression() => ParseOr();

    /// <summary>
    /// Lowest precedence; a OR b OR c folds left into (a OR b) OR c. Each binary node takes its
    /// left operand's span, so it starts where the whole expression starts.
    /// </summary>
    private CalcExpression ParseOr()
    {
        var left = ParseAnd();
        while (MatchKeyword("OR"))
        {
            var right = ParseAnd();
            left = new BinaryExpr { Op = "OR", Left = left, Right = right, Span = left.Span };
        }
        return left;
    }

    /// <summary>
    /// AND binds tighter than OR: a OR b AND c gives a OR (b AND c).
    /// </summary>
    private CalcExpression ParseAnd()
    {
        var left = ParseNot();
        while (MatchKeyword("AND"))
        {
            var right = ParseNot();
            left = new BinaryExpr { Op = "AND", Left = left, Right = right, Span = left.Span };
        }
        return left;
    }

    /// <summary>
    /// NOT applies to a single comparison, so NOT a AND b is (NOT a) AND b and NOT a = b is NOT (a
    /// = b). The node's span is the NOT token's.
    /// </summary>
    private CalcExpression ParseNot()
    {
        if (CheckKeyword("NOT"))
        {
            var tok = Advance();
            var operand = ParseComparison();
            return new UnaryExpr { Op = "NOT", Operand = operand, Span = tok.Span };
        }
        return ParseComparison();
    }

    /// <summary>
    /// At most one comparison: a &lt; b &lt; c returns a &lt; b and leaves the second '&lt;' for
    /// the caller. Op keeps the operator's source text, such as "&lt;=".
    /// </summary>
    private CalcExpression ParseComparison()
    {
        var left = ParseSum();
        if (Current.Kind is TokenKind.Equals or TokenKind.NotEquals or TokenKind.LessThan
            or TokenKind.GreaterThan or TokenKind.LessOrEqual or TokenKind.GreaterOrEqual)
        {
            var op = Advance();
            var right = ParseSum();
            return new BinaryExpr { Op = op.Text, Left = left, Right = right, Span = left.Span };
        }
        return left;
    }

    /// <summary>
    /// Left-associative: 10 - 4 - 3 is (10 - 4) - 3 = 3.
    /// </summary>
    private CalcExpression ParseSum()
    {
        var left = ParseProduct();
        while (Current.Kind is TokenKind.Plus or TokenKind.Minus)
        {
            var op = Advance();
            var right = ParseProduct();
            left = new BinaryExpr { Op = op.Text, Left = left, Right = right, Span = left.Span };
        }
        return left;
    }

    /// <summary>
    /// Multiplication, division and implicit multiplication, all left-associative; an implicit
    /// product gets Op "*" just like an explicit one.
    /// </summary>
    private CalcExpression ParseProduct()
    {
        var left = ParsePower();
        while (Current.Kind is TokenKind.Star or TokenKind.Slash || IsImplicitMultiply())
        {
            string op = Current.Kind is TokenKind.Star or TokenKind.Slash
                ? Advance().Text : "*";
            var right = ParsePower();
            left = new BinaryExpr { Op = op, Left = left, Right = right, Span = left.Span };
        }
        return left;
    }

    /// <summary>True when a value-producing token (number-like literal or right parenthesis) is
    /// followed by an opening parenthesis, or a right parenthesis is followed by a number-like
    /// literal or identifier, enabling implicit multiplication (§2.8.3 footnote). This is
    /// intentionally narrower than “any primary-start next” so ambiguous call syntax keeps its
    /// current meaning.</summary>
    private bool IsImplicitMultiply()
    {
        // Looks at the token just consumed, which is the last token of the left operand; at the
        // start of the stream there is none and Eof is used instead.
        var prev = _i > 0 ? _tokens[_i - 1].Kind : TokenKind.Eof;
        var cur = Current.Kind;
        // 2(3) has prev Number and cur '(' so it becomes 2 * 3; (a)b has prev ')' and cur
        // Identifier; f(x) never reaches here because ParseIdentifierOrCall has already taken the
        // call.
        if (cur is TokenKind.LParen)
        {
            return prev is TokenKind.Number or TokenKind.Money or TokenKind.Quantity or TokenKind.Time
                or TokenKind.Duration or TokenKind.Bool or TokenKind.RParen;
        }
        if (prev is TokenKind.RParen)
        {
            return cur is TokenKind.Number or TokenKind.Money or TokenKind.Quantity or TokenKind.Time
                or TokenKind.Duration or TokenKind.Bool or TokenKind.Identifier;
        }
        return false;
    }

    /// <summary>
    /// Right-associative: 2^3^2 is 2^9 = 512. The base comes from ParseUnary, so -2^2 parses as
    /// (-2)^2 = 4, and a minus after the caret is taken by the recursive call.
    /// </summary>
    private CalcExpression ParsePower()
    {
        var baseExpr = ParseUnary();
        if (Check(TokenKind.Caret))
        {
            Advance();
            var exponent = ParsePower(); // right-associative
            return new BinaryExpr { Op = "^", Left = baseExpr, Right = exponent, Span = baseExpr.Span };
        }
        return baseExpr;
    }

    /// <summary>
    /// The minus operand is ParseAs, so in -x AS T the coercion applies to x and the negation to
    /// its result.
    /// </summary>
    private CalcExpression ParseUnary()
    {
        if (Check(TokenKind.Minus))
        {
            var tok = Advance();
            var operand = ParseAs();
            return new UnaryExpr { Op = "-", Operand = operand, Span = tok.Span };
        }
        return ParseAs();
    }

    /// <summary>Postfix coercion chain — left-associated.</summary>
    private CalcExpression ParseAs()
    {
        var expr = ParsePostfix();
        // AS is consumed only when the word after it is a type or format name, so x AS a AS b
        // chains left to right and an AS followed by anything else stays for a statement-level
        // form.
        while (CheckKeyword("AS") && NextIsCoercionTarget())
        {
            Advance(); // consume AS
            var (target, kind) = ParseCoercionTarget();
            expr = new AsExpr { Operand = expr, Target = target, TargetKind = kind, Span = expr.Span };
        }
        return expr;
    }

    /// <summary>
    /// One token of lookahead: the word after AS may be an identifier or keyword token and must be
    /// known to ReservedWords as a type or a format.
    /// </summary>
    private bool NextIsCoercionTarget()
    {
        var next = PeekNext();
        return next.Kind is TokenKind.Identifier or TokenKind.Keyword
            && (ReservedWords.IsType(next.Text) || ReservedWords.IsFormat(next.Text));
    }

    /// <summary>
    /// Repeats [index] and .name suffixes in any order: a[1].b[2] nests as
    /// IndexExpr(PropertyExpr(IndexExpr(a, 1), b), 2). A dot not followed by an identifier is left
    /// unconsumed.
    /// </summary>
    private CalcExpression ParsePostfix()
    {
        var expr = ParsePrimary();
        while (true)
        {
            if (Match(TokenKind.LBracket))
            {
                var idx = ParseExpression();
                Expect(TokenKind.RBracket);
                expr = new IndexExpr { Receiver = expr, Index = idx, Span = expr.Span };
            }
            else if (Check(TokenKind.Dot) && PeekNext().Kind == TokenKind.Identifier)
            {
                Advance(); // consume dot
                var prop = Advance();
                expr = new PropertyExpr { Receiver = expr, Property = prop.Text, Span = expr.Span };
            }
            else
            {
                break;
            }
        }
        return expr;
    }

    /// <summary>
    /// Each literal token is consumed and wrapped with its lexer-supplied Value and Unit; where the
    /// lexer gave no Value the fallback is the token text or an empty string, and a number with no
    /// Value gets type "Num".
    /// </summary>
    private CalcExpression ParsePrimary()
    {
        var tok = Current;
        switch (tok.Kind)
        {
            case TokenKind.Number:
                Advance();
                return new NumberExpr { Value = tok.Text, NumberType = tok.Value ?? "Num", Span = tok.Span };

            case TokenKind.Money:
                Advance();
                return new MoneyExpr { Value = tok.Value ?? tok.Text, Currency = tok.Unit ?? string.Empty, Span = tok.Span };

            case TokenKind.Quantity:
                Advance();
                return new QuantityExpr { Value = tok.Value ?? string.Empty, UnitExpression = tok.Unit ?? string.Empty, Span = tok.Span };

            case TokenKind.Duration:
                Advance();
                return new DurationExpr { Value = tok.Value ?? string.Empty, Unit = tok.Unit ?? string.Empty, Span = tok.Span };

            case TokenKind.Time:
                Advance();
                return new TimeExpr { Value = tok.Value ?? tok.Text, Span = tok.Span };

            case TokenKind.Text:
                Advance();
                return new TextExpr { Value = tok.Text, Span = tok.Span };

            case TokenKind.Bool:
                Advance();
                // A Bool token whose text is not TRUE, in any case, becomes false.
                return new BoolExpr { Value = string.Equals(tok.Text, "TRUE", StringComparison.OrdinalIgnoreCase), Span = tok.Span };

            case TokenKind.LParen:
            {
                Advance();
                var inner = ParseExpression();
                Expect(TokenKind.RParen);
                // No group node is created, so the result's span is that of the inner expression.
                return inner; // grouped
            }

            case TokenKind.LBracket:
                return ParseBagLiteral();

            case TokenKind.Identifier:
                return ParseIdentifierOrCall();

            case TokenKind.Keyword:
                return ParseKeywordPrimary();

            default:
                throw Error("E1004-SYNTAX-ERROR", $"unexpected token '{tok.Text}'", tok);
        }
    }

    /// <summary>
    /// Keywords allowed inside expressions; any other keyword is rejected as reserved.
    /// </summary>
    private CalcExpression ParseKeywordPrimary()
    {
        var tok = Current;
        switch (tok.Text.ToUpperInvariant())
        {
            case "BAG":
                Advance();
                // The keyword BAG alone is an empty bag literal.
                return new BagExpr { Elements = new List<CalcExpression>(), Span = tok.Span };

            case "ANS":
                Advance();
                // Ans[k] or Ans alone (current result)
                if (Match(TokenKind.LBracket))
                {
                    var idx = ParseExpression();
                    Expect(TokenKind.RBracket);
                    // Only an integer literal index is accepted: Ans[2] gives Index 2, while
                    // Ans[1+1] or Ans[-1], a unary minus node, is rejected with the error placed
                    // at the ANS token.
                    if (idx is NumberExpr ne && int.TryParse(ne.Value, out int rv))
                        return new AnsExpr { IsCurrent = false, Index = rv, Span = tok.Span };
                    throw Error("E1004-MALFORMED-LITERAL", "Ans index must be an integer literal", tok);
                }
                return new AnsExpr { IsCurrent = true, Span = tok.Span };

            case "ALL":
                return ParseQuery();

            // Built-in invocation syntax (CURRENCY, API).
            case "CURRENCY":
            case "API":
            // Aggregate and count functions use call syntax.
            case "SUM":
            case "MIN":
            case "MAX":
            case "AVERAGE":
            case "COUNT":
                // Consume and treat as callable by name via ParseCallTail.
                Advance();
                // The name keeps its source spelling, and ParseCallTail then demands '(', so SUM x
                // without parentheses is a syntax error.
                return ParseCallTail(tok.Text, tok.Span);

            default:
                throw Error("E1005-RESERVED-KEYWORD", $"'{tok.Text}' is a reserved word", tok);
        }
    }

    /// <summary>
    /// ALL v IN source WHERE predicate. The source is parsed at sum level, so comparisons or AND/OR
    /// inside it need parentheses, while the predicate takes a full expression.
    /// </summary>
    private CalcExpression ParseQuery()
    {
        var tok = Current;
        ExpectKeyword("ALL");
        string variable = ExpectIdentifierName();
        ExpectKeyword("IN");
        var source = ParseSum();
        ExpectKeyword("WHERE");
        var predicate = ParseExpression();
        return new QueryExpr { Variable = variable, Source = source, Predicate = predicate, Span = tok.Span };
    }

    private CalcExpression ParseIdentifierOrCall()
    {
        // The identifier is consumed first; only a '(' as the very next token makes it a call.
        var tok = Advance();
        string name = tok.Text;

        // An identifier followed by '(' is a call (§4.15.2.1).
        if (Check(TokenKind.LParen))
            return ParseCallTail(name, tok.Span);

        return new IdentifierExpr { Name = name, Span = tok.Span };
    }

    /// <summary>
    /// Shared by identifier calls and keyword built-ins; the span is the name token's.
    /// </summary>
    private CalcExpression ParseCallTail(string name, SourceSpan span)
    {
        Expect(TokenKind.LParen);
        var args = ParseArgList();
        Expect(TokenKind.RParen);
        return new CallExpr { Name = name, Args = args, Span = span };
    }

    /// <summary>
    /// [a, b] with an optional trailing comma; [] and BAG both give a bag with an empty Elements
    /// list.
    /// </summary>
    private CalcExpression ParseBagLiteral()
    {
        var tok = Current;
        Expect(TokenKind.LBracket);
        var elements = new List<CalcExpression>();
        if (!Check(TokenKind.RBracket))
        {
            do
            {
                if (Check(TokenKind.RBracket))
                    break; // trailing comma
                elements.Add(ParseExpression());
            } while (Match(TokenKind.Comma));
        }
        Expect(TokenKind.RBracket);
        return new BagExpr { Elements = elements, Span = tok.Span };
    }

    /// <summary>
    /// Comma-separated arguments up to ')', which is left for the caller; f() and f(a, b,) are
    /// accepted, the latter with two arguments.
    /// </summary>
    private List<CalcExpression> ParseArgList()
    {
        var args = new List<CalcExpression>();
        if (Check(TokenKind.RParen))
            return args; // zero-arg
        do
        {
            if (Check(TokenKind.RParen))
                break; // trailing comma
            args.Add(ParseExpression());
        } while (Match(TokenKind.Comma));
        return args;
    }

    /// <summary>
    /// Parenthesis-free list ending at the line end, a comment, Eof or an arrow; it may be empty,
    /// and 1, 2, -&gt; r ends it at the arrow with two arguments.
    /// </summary>
    private List<CalcExpression> ParseBareArgList()
    {
        var args = new List<CalcExpression>();
        do
        {
            if (Check(TokenKind.Newline) || Check(TokenKind.Comment) || Check(TokenKind.Eof) || Check(TokenKind.Arrow))
                break;
            args.Add(ParseExpression());
        } while (Match(TokenKind.Comma));
        return args;
    }

    /// <summary>Parses the type or format operand of an AS coercion.</summary>
    private (string target, string kind) ParseCoercionTarget()
    {
        var tok = Current;
        if (!Check(TokenKind.Identifier) && !Check(TokenKind.Keyword) && tok.Kind != TokenKind.Text)
            throw Error("E1004-SYNTAX-ERROR", "expected a type or format name after AS", tok);
        string name = Advance().Text;
        if (ReservedWords.IsType(name))
            return (name, "type");
        if (ReservedWords.IsFormat(name))
            return (name, "format");
        throw Error("E1004-SYNTAX-ERROR", $"'{name}' is neither a type nor a format", tok);
    }

    /// <summary>
    /// Targets of CALL, PROMPT, API, CURRENCY and RCL: a bare identifier with no index; a keyword
    /// gets the plain syntax error, not the reserved-word code.
    /// </summary>
    private IdentifierExpr ParseTargetIdentifier()
    {
        var tok = Current;
        if (!Check(TokenKind.Identifier))
            throw Error("E1004-SYNTAX-ERROR", "expected an identifier target", tok);
        Advance();
        return new IdentifierExpr { Name = tok.Text, Span = tok.Span };
    }

    // ------------------------------------------------------------------
    // Token helpers
    // ------------------------------------------------------------------

    private Token Current => _tokens[_i];

    /// <summary>
    /// Past the end it returns the last token, expected to be Eof, instead of reading outside the
    /// list.
    /// </summary>
    private Token PeekNext() => _i + 1 < _tokens.Count ? _tokens[_i + 1] : _tokens[^1];

    /// <summary>
    /// Returns the current token and then moves the cursor, so callers can read a consumed token's
    /// text.
    /// </summary>
    private Token Advance() => _tokens[_i++];

    private bool Check(TokenKind kind) => Current.Kind == kind;

    /// <summary>
    /// Keyword matching ignores case, so if and If match IF, but the token must have been lexed as
    /// a keyword.
    /// </summary>
    private bool CheckKeyword(string kw) =>
        Current.Kind == TokenKind.Keyword
        && string.Equals(Current.Text, kw, StringComparison.OrdinalIgnoreCase);

    private bool Match(TokenKind kind)
    {
        if (Check(kind)) { Advance(); return true; }
        return false;
    }

    private bool MatchKeyword(string kw)
    {
        if (CheckKeyword(kw)) { Advance(); return true; }
        return false;
    }

    /// <summary>
    /// The Expect helpers do not consume on failure; they throw, and the catching handler
    /// resynchronises.
    /// </summary>
    private void Expect(TokenKind kind)
    {
        if (!Check(kind))
            throw Error("E1004-SYNTAX-ERROR", $"expected {kind} but found '{Current.Text}'", Current);
        Advance();
    }

    private void ExpectKeyword(string kw)
    {
        if (!CheckKeyword(kw))
            throw Error("E1004-SYNTAX-ERROR", $"expected '{kw}' but found '{Current.Text}'", Current);
        Advance();
    }

    /// <summary>
    /// Eof also ends a line, so a last statement without a trailing newline is accepted; Eof is not
    /// consumed.
    /// </summary>
    private void ExpectNewline()
    {
        if (Check(TokenKind.Newline)) { Advance(); return; }
        if (Check(TokenKind.Eof)) return;
        throw Error("E1004-SYNTAX-ERROR", $"expected end of line but found '{Current.Text}'", Current);
    }

    /// <summary>
    /// A keyword in name position gets the reserved-word code, which Error also tags with the name.
    /// </summary>
    private string ExpectIdentifierName()
    {
        if (Check(TokenKind.Identifier)) return Advance().Text;
        if (Check(TokenKind.Keyword))
        {
            var tok = Current;
            throw Error("E1005-RESERVED-KEYWORD", $"'{tok.Text}' is a reserved word", tok);
        }
        throw Error("E1004-SYNTAX-ERROR", $"expected an identifier but found '{Current.Text}'", Current);
    }

    /// <summary>
    /// Type names can be identifier or keyword tokens but must be in ReservedWords' type list; the
    /// token is left in place on failure.
    /// </summary>
    private string ExpectTypeName()
    {
        var tok = Current;
        if ((Check(TokenKind.Identifier) || Check(TokenKind.Keyword)))
        {
            if (ReservedWords.IsType(tok.Text))
            {
                Advance();
                return tok.Text;
            }
        }
        throw Error("E1004-SYNTAX-ERROR", $"expected a type name but found '{tok.Text}'", tok);
    }

    private string ExpectTextLiteral()
    {
        if (Check(TokenKind.Text)) return Advance().Text;
        throw Error("E1004-SYNTAX-ERROR", "expected a text literal", Current);
    }

    private string ExpectWordText()
    {
        if (Check(TokenKind.Identifier) || Check(TokenKind.Keyword))
            return Advance().Text;
        throw Error("E1004-SYNTAX-ERROR", "expected a name", Current);
    }

    /// <summary>
    /// Bool and Number tokens are accepted as values too, returned as their source text.
    /// </summary>
    private string ExpectWordOrNumberText()
    {
        if (Check(TokenKind.Identifier) || Check(TokenKind.Keyword) || Check(TokenKind.Bool))
            return Advance().Text;
        if (Check(TokenKind.Number))
            return Advance().Text;
        throw Error("E1004-SYNTAX-ERROR", "expected a setting value", Current);
    }

    /// <summary>
    /// Builds the exception that callers throw, without throwing it; the diagnostic carries the
    /// token text and a readable detail, plus the name for E1005.
    /// </summary>
    private ParseException Error(string code, string detail, Token at)
    {
        var dict = new Dictionary<string, string>
        {
            ["text"] = at.Text ?? string.Empty,
            ["detail"] = detail
        };
        if (code == "E1005-RESERVED-KEYWORD")
            dict["name"] = at.Text ?? string.Empty;
        return new ParseException(new Diagnostic(Severity.Error, code, at.Span, dict));
    }

    /// <summary>
    /// Stops on the newline without consuming it, so the enclosing ParseBlock continues on the next
    /// line; at Eof it stops too.
    /// </summary>
    private void SynchronizeToNewline()
    {
        while (!Check(TokenKind.Newline) && !Check(TokenKind.Eof))
            Advance();
    }

    /// <summary>
    /// Unlike SkipBlankLines, a comment token stops this loop.
    /// </summary>
    private void SkipNewlines()
    {
        while (Check(TokenKind.Newline))
            Advance();
    }

    /// <summary>Internal parse exception carrying a diagnostic.</summary>
    private sealed class ParseException : Exception
    {
        /// <summary>
        /// Carries its diagnostic up the call chain; ParseLine and ParseDocument unwrap it into the
        /// list.
        /// </summary>
        public ParseException(Diagnostic diagnostic) => Diagnostic = diagnostic;
        public Diagnostic Diagnostic { get; }
    }
}
