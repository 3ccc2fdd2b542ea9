using Meldero.Engine.Spreadsheet.Formula;
using Meldero.Engine.Spreadsheet.Model;

namespace Meldero.Engine.Spreadsheet.Edits;

/// <summary>
/// Rewrites occurrences of a qualified cross-sheet reference's sheet part inside a formula body.
/// A pure text-level pass: the body is tokenised (never evaluated) and every
/// <see cref="FormulaTokenKind.QualifiedCellRef"/> / <see cref="FormulaTokenKind.QualifiedRange"/>
/// token whose parsed sheet name equals <c>oldName</c> (per <see cref="SheetName.Comparer"/>)
/// has its sheet part replaced by <c>SheetName.Quote(newName) + "!"</c>; everything else — the
/// row/column remainder and all untouched characters — is emitted verbatim.
///
/// <para>Only a malformed body (a tokenisation failure) falls back to the original body
/// unchanged.</para>
/// </summary>
internal static class SheetNameRewriter
{
    /// <summary>
    /// Returns <paramref name="body"/> with every qualified reference naming
    /// <paramref name="oldName"/> rewritten to name <paramref name="newName"/> instead. Returns
    /// <paramref name="body"/> unchanged when nothing matches, tokenisation fails, or the
    /// body contains no qualified references at all.
    /// </summary>
    /// <param name="body">The formula body (without the leading <c>=</c>).</param>
    /// <param name="oldName">The current sheet name to find.</param>
    /// <param name="newName">The sheet name to substitute in.</param>
    public static string RewriteBody(string body, string oldName, string newName)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(oldName);
        ArgumentNullException.ThrowIfNull(newName);

        List<FormulaToken> tokens;
        try
        {
            tokens = new FormulaTokenizer(body).Tokenize();
        }
        catch (FormulaLexException)
        {
            // A malformed body cannot contain a *well-formed* qualified reference we should touch;
            // leave it exactly as authored.
            return body;
        }

        // Capacity starts at the body length because a rename usually changes the text length only
        // a little; the builder still grows if the new name is longer.
        var output = new System.Text.StringBuilder(body.Length);
        int copiedUpTo = 0; // the next body index not yet emitted

        // Tokens are walked in source order, so each qualified token's Position is expected to be
        // at or after copiedUpTo. Gaps between tokens, such as operators and whitespace, are
        // copied from the body rather than rebuilt from token text.
        foreach (FormulaToken token in tokens)
        {
            // Only qualified references carry a sheet part. Unqualified references, names and
            // literals stay inside the next verbatim copy.
            if (token.Kind != FormulaTokenKind.QualifiedCellRef
                && token.Kind != FormulaTokenKind.QualifiedRange)
            {
                continue;
            }

            // Emit everything from the previous position up to this token verbatim.
            if (token.Position > copiedUpTo)
            {
                output.Append(body, copiedUpTo, token.Position - copiedUpTo);
            }

            output.Append(RewriteQualifiedToken(body, token, oldName, newName));
            // Advancing to End, not to Position plus the rewritten length, keeps later indices in
            // body coordinates even when the replacement changes length.
            copiedUpTo = token.End;
        }

        // Whatever is left after the final qualified token (or the whole body if there are none).
        if (copiedUpTo < body.Length)
        {
            output.Append(body, copiedUpTo, body.Length - copiedUpTo);
        }

        return output.ToString();
    }

    /// <summary>
    /// Rebuilds <paramref name="token"/> with its sheet part swapped to <c>newName</c> when its
    /// parsed sheet name equals <c>oldName</c>, otherwise returns its exact source text.
    /// </summary>
    private static string RewriteQualifiedToken(
        string body, FormulaToken token, string oldName, string newName)
    {
        // The fallback is cut from the body rather than taken from token.Text, so an untouched
        // token is emitted exactly as authored.
        string verbatim = body.Substring(token.Position, token.End - token.Position);

        if (!QualifiedRef.TrySplit(token.Text, out string sheetPart, out string reference))
        {
            return verbatim;
        }

        if (!SheetName.Comparer.Equals(sheetPart, oldName))
        {
            return verbatim;
        }

        // The new name is always re-quoted, so a name that needs quotes (for example one with
        // spaces) stays a valid reference.
        return SheetName.Quote(newName) + '!' + reference;
    }
}
