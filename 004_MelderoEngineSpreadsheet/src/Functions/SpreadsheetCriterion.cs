using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.Functions;

/// <summary>
/// One parsed <c>COUNTIF</c>/<c>SUMIF</c>/<c>AVERAGEIF</c> criterion over grid cells.
///
/// Excel/Sheets surface: a bare value (<c>5</c> / a numeric-looking string
/// <c>"5"</c>) is a numeric EQUALITY test; a bare non-numeric string
/// (<c>"apple"</c>) is case-insensitive text equality; a leading <c>&gt;</c> /
/// <c>&lt;</c> / <c>&gt;=</c> / <c>&lt;=</c> / <c>&lt;&gt;</c> / <c>!=</c> / <c>=</c>
/// prefix selects an ordered/equality numeric test against the remaining
/// numeric literal (or, for <c>=</c>/<c>&lt;&gt;</c> over a non-numeric
/// literal, a text equality/inequality test). Operates on already-resolved
/// cell <see cref="Value"/>s; non-numeric cells never match an ordered test,
/// blank cells never match anything (Excel: COUNTIF never counts empty cells,
/// even against <c>""</c>).
/// </summary>
internal sealed class SpreadsheetCriterion
{
    private enum Op
    {
        Equal,
        NotEqual,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual,
    }

    private readonly Op _op;
    private readonly bool _numeric;
    private readonly decimal _number;
    private readonly string _text;

    private SpreadsheetCriterion(Op op, bool numeric, decimal number, string text)
    {
        _op = op;
        _numeric = numeric;
        _number = number;
        _text = text;
    }

    /// <summary>Parse a criterion <see cref="Value"/>.</summary>
    public static SpreadsheetCriterion Parse(Value criterion)
    {
        // A numeric criterion is a bare-equality test, no operator parsing.
        // A Text criterion may still carry a leading comparison operator.
        if (SpreadsheetValues.IsNumeric(criterion) && SpreadsheetValues.TryDecimal(criterion, out var d))
        {
            // A numeric criterion never gets operator parsing; its text stays empty, because
            // numeric cells compare by value.
            return new SpreadsheetCriterion(Op.Equal, numeric: true, d, string.Empty);
        }

        // Non-text, non-numeric criteria such as booleans are turned into text and parsed like
        // typed criteria.
        var raw = criterion.Kind == ValueKind.Text ? criterion.AsText : SpreadsheetValues.AsText(criterion);
        return ParseText(raw);
    }

    private static SpreadsheetCriterion ParseText(string raw)
    {
        var s = raw;
        var op = Op.Equal;
        // Two-character operators first, so ">=" is not reparsed as ">" + "=5".
        if (s.StartsWith(">=", StringComparison.Ordinal))
        {
            op = Op.GreaterOrEqual;
            s = s[2..];
        }
        else if (s.StartsWith("<=", StringComparison.Ordinal))
        {
            op = Op.LessOrEqual;
            s = s[2..];
        }
        else if (s.StartsWith("<>", StringComparison.Ordinal))
        {
            op = Op.NotEqual;
            s = s[2..];
        }
        else if (s.StartsWith("!=", StringComparison.Ordinal))
        {
            op = Op.NotEqual;
            s = s[2..];
        }
        else if (s.StartsWith(">", StringComparison.Ordinal))
        {
            op = Op.Greater;
            s = s[1..];
        }
        else if (s.StartsWith("<", StringComparison.Ordinal))
        {
            op = Op.Less;
            s = s[1..];
        }
        else if (s.StartsWith("=", StringComparison.Ordinal))
        {
            op = Op.Equal;
            s = s[1..];
        }

        // The rest is parsed with the invariant culture, so ">=1.5" means the same in every
        // locale; "1,5" is not numeric and is kept as text.
        var isNumber = decimal.TryParse(
            s,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var number);
        // The stripped text is kept even when numeric, so an Equal/NotEqual test on a non-numeric
        // cell compares against it as text.
        return new SpreadsheetCriterion(op, isNumber, number, s);
    }

    /// <summary>Does <paramref name="cell"/> satisfy this criterion?</summary>
    public bool Matches(Value cell)
    {
        // Blank cells fail even a NotEqual test, so "<>5" never counts empties.
        if (SpreadsheetValues.IsBlank(cell))
        {
            return false; // Excel: COUNTIF/SUMIF/AVERAGEIF never count empty cells.
        }

        // Any numeric cell value counts as a number here.
        var cellIsNumber = SpreadsheetValues.IsNumeric(cell) && SpreadsheetValues.TryDecimal(cell, out var cellNumber);

        switch (_op)
        {
            case Op.Equal:
            case Op.NotEqual:
            {
                bool eq;
                // Numbers compare by value only when both sides are numeric; "5" against text
                // "5.0" otherwise compares as text and does not match.
                if (_numeric && cellIsNumber)
                {
                    SpreadsheetValues.TryDecimal(cell, out var n);
                    eq = n == _number;
                }
                else
                {
                    // A numeric criterion against a text cell falls back to case-insensitive text
                    // equality on the stripped literal, e.g. "=5" matches a text cell "5".
                    eq = string.Equals(SpreadsheetValues.AsText(cell), _text, StringComparison.OrdinalIgnoreCase);
                }
                return _op == Op.Equal ? eq : !eq;
            }
            case Op.Greater:
            case Op.GreaterOrEqual:
            case Op.Less:
            case Op.LessOrEqual:
            {
                // An ordered test with a text literal, such as ">apple", never matches anything.
                if (!_numeric || !cellIsNumber)
                {
                    return false; // ordered comparison is numeric-only.
                }

                SpreadsheetValues.TryDecimal(cell, out var n);
                return _op switch
                {
                    Op.Greater => n > _number,
                    Op.GreaterOrEqual => n >= _number,
                    Op.Less => n < _number,
                    Op.LessOrEqual => n <= _number,
                    _ => false,
                };
            }
            default:
                return false;
        }
    }
}
