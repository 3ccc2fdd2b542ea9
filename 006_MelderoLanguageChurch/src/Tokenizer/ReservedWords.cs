namespace Meldero.Language.Church.Tokenizer;

/// <summary>
/// Church's lexical sets for identifier classification.
/// Derived from <c>BoundIdentifierLexicalRules.md</c>; keep synced with the spec.
/// Case-sensitivity is part of each set's contract (see the rules doc).
/// </summary>
public static class ReservedWords
{
    /// <summary>
    /// Keywords — case-insensitive, ASCII-only. Recognised regardless of case
    /// (<c>if</c>, <c>If</c>, <c>IF</c> all match).
    /// </summary>
    public static readonly IReadOnlySet<string> Keywords = new HashSet<string>(
        new[]
        {
            "IF", "OTHERWISE", "END", "UNLESS", "REPEAT", "WITH",
            "FROM", "TO", "WHILE", "UNTIL", "FOR", "EACH", "IN",
            "TIMES", "BREAK", "CONTINUE",
            "JUMP", "CHECKPOINT", "SEQUENCE", "CALL", "RETURN",
            "WHEN", "ALWAYS", "AS", "RULE", "CHECK", "ESET",
            "AND", "OR", "NOT",
            "WHERE", "ALL", "TRUE", "FALSE",
            // HP-19C-style built-ins (core-primitives.md §15):
            "BAG", "ANS", "PROMPT", "DISPLAY", "PRINT", "OUT",
            "API", "STO", "RCL", "CURRENCY",
        },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Statement leaders — subset of keywords that may open a statement.
    /// Any reserved word not in this set cannot start a statement.
    /// </summary>
    public static readonly IReadOnlySet<string> StatementLeaders = new HashSet<string>(
        new[]
        {
            "IF", "UNLESS", "REPEAT", "FOR", "WHEN", "CHECK", "BREAK", "CONTINUE",
            "JUMP", "CHECKPOINT", "SEQUENCE", "CALL", "RETURN", "ESET",
            "PROMPT", "DISPLAY", "PRINT", "OUT", "API", "STO", "RCL", "CURRENCY",
        },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Bare type names (case-sensitive, PascalCase). Lowercase <c>int</c>/<c>real</c> are Identifiers.</summary>
    public static readonly IReadOnlySet<string> Types = new HashSet<string>(
        new[] { "Num", "Real", "Int", "Bool", "Date", "Duration", "Text", "Bag" },
        StringComparer.Ordinal);

    /// <summary>Format names (case-sensitive). Mixed-case canonical; do not normalise.</summary>
    public static readonly IReadOnlySet<string> Formats = new HashSet<string>(
        new[] { "DateLong", "DateShort", "DateISO", "Time", "DateTime", "Money", "Percent" },
        StringComparer.Ordinal);

    /// <summary>
    /// Settable <c>ESet</c> knobs (case-insensitive). <c>DateFormat</c> / <c>GenFormat</c> /
    /// <c>Degrees</c> / <c>Decimal</c> are <b>not</b> in this set — see rules doc §5.2.
    /// </summary>
    public static readonly IReadOnlySet<string> ESetSettings = new HashSet<string>(
        new[] { "ROUNDING", "DATEINT", "STRONGTYPE", "OFFLINE", "ANSDEPTH", "MAXLOOP", "MAXDEPTH", "LOCALE" },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Currency-sigil glyphs claimed by the parser; excluded from phrase bindings (rules doc §6).</summary>
    public static readonly IReadOnlySet<char> CurrencyGlyphs = new HashSet<char> { '$', '€', '£', '¥' };

    /// <summary>
    /// Duration units (case-insensitive singular + plural). Not covered by red-lines option (a);
    /// supported via option (c) in the spec for unit-aware durations (<c>BuiltIn_Functions.md</c>).
    /// </summary>
    public static readonly IReadOnlySet<string> DurationUnits = new HashSet<string>(
        new[]
        {
            "day", "days", "hour", "hours", "minute", "minutes", "second", "seconds",
            "week", "weeks", "month", "months", "year", "years", "millisecond", "milliseconds",
        },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyword matching ignores case, so "if", "If" and "IF" all return true. Null is not guarded
    /// here.
    /// </summary>
    public static bool IsKeyword(string word) => Keywords.Contains(word);
    /// <summary>
    /// Type matching is ordinal, so only "Int" matches and "int" stays an identifier.
    /// </summary>
    public static bool IsType(string word) => Types.Contains(word);
    /// <summary>
    /// Format matching is ordinal as well, so "dateiso" is not a format but "DateISO" is.
    /// </summary>
    public static bool IsFormat(string word) => Formats.Contains(word);
}
