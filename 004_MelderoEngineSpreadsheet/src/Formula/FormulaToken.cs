/*
 * Tokens are immutable values; Position and SourceLength locate each one in the source, which the
 * parser uses to place errors.
 */
namespace Meldero.Engine.Spreadsheet.Formula;

/// <summary>
/// A lexed token of formula source.
/// </summary>
internal readonly struct FormulaToken
{
    public FormulaToken(FormulaTokenKind kind, string text, int position, int sourceLength)
    {
        this.Kind = kind;
        this.Text = text;
        this.Position = position;
        this.SourceLength = sourceLength;
    }

    public FormulaTokenKind Kind { get; }

    public string Text { get; }

    public int Position { get; }

    public int SourceLength { get; }

    /// <summary>
    /// One past the last source character, e.g. Position 4 with SourceLength 3 gives 7.
    /// </summary>
    public int End => this.Position + this.SourceLength;

    public override string ToString()
    {
        return $"{this.Kind}('{this.Text}')@{this.Position}+{this.SourceLength}";
    }
}
