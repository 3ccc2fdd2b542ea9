/*
 * Turns formula text into an IR expression tree by recursive descent over tokens from
 * FormulaTokenizer, and records every distinct reference it meets along the way. Parse strips the
 * leading '=' and ParseBody takes text without it. Both build a fresh parser, because the token
 * list, cursor, reference lists and #REF! flag are instance state filled during one parse.
 * Precedence rises from comparison through additive, multiplicative, power, unary and postfix
 * indexing down to primaries. Errors found mid-parse are thrown as FormulaLexException and become
 * a failed result in one place, so no partial expression escapes.
 */
using System.Collections.Generic;

using System.Globalization;

using System.Linq;

using Meldero.Engine.Leibniz;

using Meldero.Engine.Leibniz.Ir;

using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.Formula;

public sealed class FormulaParser
{
    /// <summary>
    /// Distinct cell addresses in first-seen order; RecordCell skips repeats, so "A1+A1" records A1
    /// once.
    /// </summary>
    private readonly List<CellAddress> _cells = new();

    private readonly List<CellRange> _ranges = new();

    private readonly List<QualifiedCellReference> _qualifiedCells = new();

    private readonly List<QualifiedRangeReference> _qualifiedRanges = new();

    /// <summary>
    /// Replaced on each parse; Advance stops at an End token, so once the cursor reaches one,
    /// Current keeps returning it instead of running off the list.
    /// </summary>
    private List<FormulaToken> _tokens = new();

    private int _index;

    /// <summary>
    /// Set when a #REF! token is parsed; the parse still succeeds and the flag is passed on to the
    /// result.
    /// </summary>
    private bool _hasRefError;

    public static FormulaParseResult Parse(string formulaInput)
    {
        ArgumentNullException.ThrowIfNull(formulaInput);
        // An empty input, or one not starting with '=', fails at position 0 without being
        // tokenized.
        if (formulaInput.Length == 0 || formulaInput[0] != '=')
        {
            return FormulaParseResult.Failure(
                new FormulaParseError("a formula must begin with '='", 0, FormulaParseErrorCause.General));
        }

        // Tokens are produced from the body alone, so error positions from here on are offsets
        // into the text after '=', not into formulaInput.
        var body = formulaInput.Substring(1);
        var parser = new FormulaParser();
        return parser.ParseBodyInternal(body);
    }

    public static FormulaParseResult ParseBody(string formulaBody)
    {
        ArgumentNullException.ThrowIfNull(formulaBody);
        var parser = new FormulaParser();
        return parser.ParseBodyInternal(formulaBody);
    }

    private FormulaParseResult ParseBodyInternal(string body)
    {
        try
        {
            // The whole body is tokenized first, so a lexical error is reported before any grammar
            // rule runs.
            _tokens = new FormulaTokenizer(body).Tokenize();
            _index = 0;
            // A body that yields only End is rejected here with a clearer message than the
            // "unexpected end of formula" ParsePrimary would throw.
            if (Current.Kind == FormulaTokenKind.End)
            {
                return FormulaParseResult.Failure(
                    new FormulaParseError("formula is empty", 0, FormulaParseErrorCause.General));
            }

            // Comparison is the lowest-precedence rule, so the whole formula is parsed as one
            // comparison chain.
            var expr = this.ParseComparison();
            // Leftover tokens mean the grammar stopped early; for "(1))" the parser reads "(1)"
            // and then reports the second ')' here.
            if (Current.Kind != FormulaTokenKind.End)
            {
                return FormulaParseResult.Failure(
                    new FormulaParseError(
                        $"unexpected '{Current.Text}'",
                        Current.Position,
                        FormulaParseErrorCause.General));
            }

            return FormulaParseResult.Success(expr, _cells, _ranges, _qualifiedCells, _qualifiedRanges, _hasRefError);
        }
        catch (FormulaLexException lex)
        {
            // Tokenizer errors and the errors thrown by Expect, ParsePrimary and the node builders
            // all arrive here and are copied into one FormulaParseError.
            return FormulaParseResult.Failure(new FormulaParseError(lex.Message, lex.Position, lex.Cause));
        }
    }

    private FormulaToken Current => _tokens[_index];

    /// <summary>
    /// Returns the current token and moves past it, except that End is never passed, so repeated
    /// calls at the end keep returning End.
    /// </summary>
    private FormulaToken Advance()
    {
        var token = _tokens[_index];
        if (token.Kind != FormulaTokenKind.End)
        {
            _index++;
        }

        return token;
    }

    private bool IsOperator(string text)
    {
        return Current.Kind == FormulaTokenKind.Operator && Current.Text == text;
    }

    private static bool IsComparisonOp(string op)
    {
        return op is "=" or "!=" or "<" or ">" or "<=" or ">=";
    }

    private IrExpression ParseComparison()
    {
        var expr = this.ParseAdditive();
        // Comparisons are left-associative and may chain, so a<b<c builds (a<b)<c.
        while (Current.Kind == FormulaTokenKind.Operator && IsComparisonOp(Current.Text))
        {
            var op = Advance().Text;
            var right = this.ParseAdditive();
            expr = new BinaryOperator { Op = op, Left = expr, Right = right };
        }

        return expr;
    }

    private IrExpression ParseAdditive()
    {
        var expr = this.ParseMultiplicative();
        // Left-associative: 8-3-2 builds (8-3)-2, which is 3, not 7.
        while (IsOperator("+") || IsOperator("-"))
        {
            var op = Advance().Text;
            var right = this.ParseMultiplicative();
            expr = new BinaryOperator { Op = op, Left = expr, Right = right };
        }

        return expr;
    }

    private IrExpression ParseMultiplicative()
    {
        var expr = this.ParsePower();
        // Left-associative like the additive level: 8/4/2 builds (8/4)/2.
        while (IsOperator("*") || IsOperator("/"))
        {
            var op = Advance().Text;
            var right = this.ParsePower();
            expr = new BinaryOperator { Op = op, Left = expr, Right = right };
        }

        return expr;
    }

    private IrExpression ParsePower()
    {
        var expr = this.ParseUnary();
        // The right side recurses into ParsePower itself, which makes ^ right-associative: 2^3^2
        // builds 2^(3^2). A right side such as 2^-3 still works because ParsePower reaches
        // ParseUnary.
        if (IsOperator("^"))
        {
            Advance();
            var right = this.ParsePower();
            return new BinaryOperator { Op = "^", Left = expr, Right = right };
        }

        return expr;
    }

    private IrExpression ParseUnary()
    {
        // Signs are handled below ^, so -2^2 builds (-2)^2. Repeated signs such as --1 nest as
        // separate unary nodes.
        if (IsOperator("-") || IsOperator("+"))
        {
            var op = Advance().Text;
            var operand = this.ParseUnary();
            return new UnaryOperator { Op = op, Operand = operand };
        }

        return this.ParsePostfix();
    }

    private IrExpression ParsePostfix()
    {
        var expr = this.ParsePrimary();
        // Any number of [index] suffixes may follow a primary, and each index is a full
        // expression; x[1][2] nests as (x[1])[2].
        while (Current.Kind == FormulaTokenKind.LeftBracket)
        {
            Advance();
            var index = this.ParseComparison();
            this.Expect(FormulaTokenKind.RightBracket, "expected ']' to close the index");
            expr = new IndexExpression { Receiver = expr, Index = index };
        }

        return expr;
    }

    private IrExpression ParsePrimary()
    {
        var token = Current;
        switch (token.Kind)
        {
            case FormulaTokenKind.Number:
                Advance();
                return NumberNode(token);
            case FormulaTokenKind.String:
                Advance();
                return new TextLiteral { Value = token.Text };
            case FormulaTokenKind.CellRef:
                Advance();
                return CellRefNode(token);
            case FormulaTokenKind.Range:
                Advance();
                return RangeNode(token);
            case FormulaTokenKind.QualifiedCellRef:
                Advance();
                return QualifiedCellNode(token);
            case FormulaTokenKind.QualifiedRange:
                Advance();
                return QualifiedRangeNode(token);
            case FormulaTokenKind.RefError:
                Advance();
                // Only the flag records the bad reference; the tree gets a variable named "#REF!"
                // so parsing can continue.
                _hasRefError = true;
                return new VariableReference { Name = "#REF!" };
            case FormulaTokenKind.Identifier:
                // The identifier is not consumed here; ParseIdentifierOrCall advances past it
                // itself.
                return this.ParseIdentifierOrCall(token);
            case FormulaTokenKind.LeftParen:
                {
                    // Parentheses only group and build no node, so "(1+2)" and "1+2" give the same
                    // tree.
                    _ = Advance();
                    var inner = this.ParseComparison();
                    this.Expect(FormulaTokenKind.RightParen, "expected ')'");
                    return inner;
                }

            default:
                // Any other token, such as a stray ')', ',' or End, cannot start an operand.
                throw new FormulaLexException(
                    token.Kind == FormulaTokenKind.End ? "unexpected end of formula" : $"unexpected '{token.Text}'",
                    token.Position,
                    FormulaParseErrorCause.General);
        }
    }

    private IrExpression ParseIdentifierOrCall(FormulaToken ident)
    {
        Advance();
        // A name directly followed by '(' is a call; otherwise it is a plain variable.
        if (Current.Kind != FormulaTokenKind.LeftParen)
        {
            return new VariableReference { Name = ident.Text };
        }

        Advance();
        var args = new List<IrExpression>();
        // An empty list such as f() gives zero arguments. A trailing comma, as in f(1,), fails
        // because the argument after the comma reaches ParsePrimary on ')'.
        if (Current.Kind != FormulaTokenKind.RightParen)
        {
            args.Add(this.ParseComparison());
            while (Current.Kind == FormulaTokenKind.Comma)
            {
                Advance();
                args.Add(this.ParseComparison());
            }
        }

        this.Expect(FormulaTokenKind.RightParen, "expected ')' to close function arguments");
        return new FunctionCall { Name = ident.Text, Args = args };
    }

    /// <summary>
    /// Consumes one token of the required kind, or throws at the current token's position so the
    /// error points at what was found instead.
    /// </summary>
    private void Expect(FormulaTokenKind kind, string message)
    {
        if (Current.Kind != kind)
        {
            throw new FormulaLexException(message, Current.Position, FormulaParseErrorCause.General);
        }

        Advance();
    }

    private static NumberLiteral NumberNode(FormulaToken t)
    {
        // A tokenizer Number token is not trusted to be valid; LiteralParser decides, and its own
        // message is preferred when it gives one.
        if (!Model.LiteralParser.TryParseLiteral(t.Text, out var value, out var error))
        {
            throw new FormulaLexException(error ?? $"'{t.Text}' is not a valid number", t.Position, FormulaParseErrorCause.General);
        }

        // The numeric kind picks the IR type tag: big integers become Int, decimals Num, rationals
        // BigRational. Invariant culture keeps the text independent of the current culture.
        return value.Kind switch
        {
            ValueKind.BigInteger => new NumberLiteral
            {
                Value = value.AsBigInteger.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Type = "Int"
            },
            ValueKind.Decimal => new NumberLiteral
            {
                Value = value.AsDecimal.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Type = "Num"
            },
            ValueKind.Rational => new NumberLiteral
            {
                Value = value.AsRational.ToString(),
                Type = "BigRational"
            },
            _ => throw new FormulaLexException($"'{t.Text}' produced an unexpected numeric kind", t.Position, FormulaParseErrorCause.General)
        };
    }

    private IrExpression CellRefNode(FormulaToken t)
    {
        if (!CellAddress.TryParse(t.Text, out var address, out var error))
        {
            throw new FormulaLexException(error ?? $"'{t.Text}' is not a valid cell reference", t.Position, FormulaParseErrorCause.General);
        }

        this.RecordCell(address);
        // The variable name is rebuilt with ToA1 from the parsed address, not copied from the
        // token text.
        return new VariableReference { Name = address.ToA1() };
    }

    private IrExpression RangeNode(FormulaToken t)
    {
        if (!CellRange.TryParse(t.Text, out var range, out var error))
        {
            throw new FormulaLexException(error ?? $"'{t.Text}' is not a valid range", t.Position, FormulaParseErrorCause.General);
        }

        this.RecordRange(range);
        return new VariableReference { Name = range.ToA1() };
    }

    private IrExpression QualifiedCellNode(FormulaToken t)
    {
        // The token must split into a sheet part and an A1 part that parses as a cell. Either
        // failure is reported with the whole token text.
        if (!QualifiedRef.TrySplit(t.Text, out var sheet, out var a1) || !CellAddress.TryParse(a1, out var address, out var error))
        {
            throw new FormulaLexException($"'{t.Text}' is not a valid cross-sheet reference", t.Position, FormulaParseErrorCause.General);
        }

        var reference = new QualifiedCellReference(sheet, address);
        // Cross-sheet cells go in their own list, not _cells, and are deduplicated by
        // QualifiedCellReference equality.
        if (!_qualifiedCells.Contains(reference))
        {
            _qualifiedCells.Add(reference);
        }

        return new VariableReference { Name = reference.ToText() };
    }

    private IrExpression QualifiedRangeNode(FormulaToken t)
    {
        if (!QualifiedRef.TrySplit(t.Text, out var sheet, out var a1)
            || !CellRange.TryParse(a1, out var range, out var error))
        {
            throw new FormulaLexException($"'{t.Text}' is not a valid cross-sheet range", t.Position, FormulaParseErrorCause.General);
        }

        // Handled like QualifiedCellNode, but the A1 part must parse as a range.
        var reference = new QualifiedRangeReference(sheet, range);
        if (!_qualifiedRanges.Contains(reference))
        {
            _qualifiedRanges.Add(reference);
        }

        return new VariableReference { Name = reference.ToText() };
    }

    private void RecordCell(CellAddress address)
    {
        // Keeps first-seen order while dropping repeats, as judged by CellAddress equality.
        if (!_cells.Contains(address))
        {
            _cells.Add(address);
        }
    }

    private void RecordRange(CellRange range)
    {
        if (!_ranges.Contains(range))
        {
            _ranges.Add(range);
        }
    }
}
