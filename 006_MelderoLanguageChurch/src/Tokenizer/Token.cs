namespace Meldero.Language.Church.Tokenizer;

/// <summary>
/// One lexed unit. Identifiers and keywords are lexed “raw” — each is one maximal
/// run of Latin letters, digits, and underscores; multi-word phrases bind at parse time (rules doc §3, Rule 1).
/// </summary>
public struct Token
{
    public TokenKind Kind;
    public string Text;
    public int Line;
    public int Column;

    /// <summary>Normalised numeric form, for <see cref="TokenKind.Number"/>.</summary>
    public string Value;

    /// <summary>Currency ISO code or duration unit — set by the shapeful-glyph layer.</summary>
    public string Unit;

    /// <summary>
    /// The span width is the raw text length, and a null Text gives a zero-width span at
    /// Line:Column.
    /// </summary>
    public readonly SourceSpan Span => new(Line, Column, Text?.Length ?? 0);

    /// <summary>
    /// Line and Column are printed as stored, with no adjustment to the base.
    /// </summary>
    public override readonly string ToString() => $"{Kind}('{Text}') @{Line}:{Column}";
}
