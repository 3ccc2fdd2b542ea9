/*
 * Rewrites source text into one canonical form, line by line. Normalize first evens out encoding
 * differences across the whole text: a leading byte order mark, CR and CRLF line ends, and Unicode
 * composition. It then hands each line to NormalizeLine, which splits the line at its first '#'
 * outside double quotes. Only the part before that '#' is rewritten: assignment shorthands become
 * the "value -> target" form, then alias words outside quoted strings become canonical keywords.
 * The comment part is appended back unchanged.
 */
using System.Text;
using System.Text.RegularExpressions;
namespace Meldero.Language.Church.Normalizer;
public static class SourceNormalizer
{
    /// <summary>
    /// Multi-word aliases, replaced before single words. A pair whose alias equals its canonical
    /// form is skipped. With this step, "else   if" comes out as "OTHERWISE IF", with one space and
    /// canonical case, rather than "OTHERWISE   if".
    /// </summary>
    private static readonly (string Alias, string Canonical)[] PhraseAliases = new (string, string)[]
    {
        ("ELSE IF", "OTHERWISE IF"),
        ("FOR EACH", "FOR EACH"),
    };
    /// <summary>
    /// Single-word keyword aliases, matched case-insensitively on whole identifiers. User-supplied
    /// aliases are looked up first and win over these.
    /// </summary>
    private static readonly Dictionary<string, string> WordAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ASK"] = "PROMPT",
        ["ELSE"] = "OTHERWISE",
        ["JMP"] = "JUMP",
        ["GOTO"] = "JUMP",
        ["CP"] = "CHECKPOINT",
        ["SEQ"] = "SEQUENCE",
        ["YES"] = "TRUE",
        ["NO"] = "FALSE",
    };
    private const string Ident = @"[\p{L}_][\p{L}\p{N}_]*";
    /// <summary>
    /// Each pattern below matches one whole-line assignment shorthand on the right-trimmed body.
    /// FoldTrinity tries them in this order and uses the first that matches.
    /// </summary>
    private static readonly Regex RightToLeft = new(@"^\s*(" + Ident + @")\s*<-\s*(.+?)\s*$", RegexOptions.Compiled);
    private static readonly Regex SetEquals = new(@"^\s*set\s+(" + Ident + @")\s*=\s*(.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AddTo = new(@"^\s*ADD\s+(.+?)\s+TO\s+(" + Ident + @")\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SubtractFrom = new(@"^\s*SUBTRACT\s+(.+?)\s+FROM\s+(" + Ident + @")\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex IncreaseBy = new(@"^\s*INCREASE\s+(" + Ident + @")\s+BY\s+(.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DecreaseBy = new(@"^\s*DECREASE\s+(" + Ident + @")\s+BY\s+(.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PlusPlus = new(@"^\s*(" + Ident + @")\s*\+\+\s*$", RegexOptions.Compiled);
    private static readonly Regex MinusMinus = new(@"^\s*(" + Ident + @")\s*--\s*$", RegexOptions.Compiled);
    public static string Normalize(string source, IReadOnlyDictionary<string, string>? userAliases = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        string text = source;
        text = StripBom(text);
        // CRLF must be replaced before a lone CR, otherwise each CRLF would turn into two line
        // breaks and shift every later line.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        // Checking first avoids building a new string when the text is already in composed form
        // (NFC).
        if (!text.IsNormalized(NormalizationForm.FormC))
        {
            text = text.Normalize(NormalizationForm.FormC);
        }
        // Splitting and joining on '\n' gives one output line per source line, in the same order.
        var lines = text.Split('\n');
        var sb = new StringBuilder(text.Length + 16);
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                sb.Append('\n');
            }
            sb.Append(NormalizeLine(lines[i], userAliases));
        }
        return sb.ToString();
    }
    private static string NormalizeLine(string line, IReadOnlyDictionary<string, string>? userAliases)
    {
        (string body, string? comment) = SplitComment(line);
        // Assignment folding runs before alias folding, so keywords inside the moved expression
        // are still mapped. For example, "x <- YES" becomes "YES -> x" and then "TRUE -> x".
        string folded = FoldTrinity(body);
        folded = FoldAliases(folded, userAliases);
        return comment is null ? folded : folded + comment;
    }
    private static string FoldTrinity(string body)
    {
        string trimmedRight = body.TrimEnd();
        // Leading indentation is kept. Trailing whitespace is dropped only when a pattern matches;
        // otherwise the body is returned exactly as it came in.
        string leadingWs = body[..(body.Length - body.TrimStart().Length)];
        Match match;
        if ((match = RightToLeft.Match(trimmedRight)).Success)
            return leadingWs + match.Groups[2].Value + " -> " + match.Groups[1].Value;
        if ((match = SetEquals.Match(trimmedRight)).Success)
            return leadingWs + match.Groups[2].Value + " -> " + match.Groups[1].Value;
        // "ADD 5 TO total" becomes "total + 5 -> total". The subtract, increase and decrease forms
        // follow the same shape.
        if ((match = AddTo.Match(trimmedRight)).Success)
            return leadingWs + $"{match.Groups[2].Value} + {match.Groups[1].Value} -> {match.Groups[2].Value}";
        if ((match = SubtractFrom.Match(trimmedRight)).Success)
            return leadingWs + $"{match.Groups[2].Value} - {match.Groups[1].Value} -> {match.Groups[2].Value}";
        if ((match = IncreaseBy.Match(trimmedRight)).Success)
            return leadingWs + $"{match.Groups[1].Value} + {match.Groups[2].Value} -> {match.Groups[1].Value}";
        if ((match = DecreaseBy.Match(trimmedRight)).Success)
            return leadingWs + $"{match.Groups[1].Value} - {match.Groups[2].Value} -> {match.Groups[1].Value}";
        // "i++" becomes "i + 1 -> i".
        if ((match = PlusPlus.Match(trimmedRight)).Success)
            return leadingWs + match.Groups[1].Value + " + 1 -> " + match.Groups[1].Value;
        if ((match = MinusMinus.Match(trimmedRight)).Success)
            return leadingWs + match.Groups[1].Value + " - 1 -> " + match.Groups[1].Value;
        return body;
    }
    private static string FoldAliases(string body, IReadOnlyDictionary<string, string>? userAliases)
    {
        if (body.Length == 0) return body;
        foreach (var (alias, canonical) in PhraseAliases)
        {
            if (string.Equals(alias, canonical, StringComparison.Ordinal))
                continue;
            body = ReplaceWordsOutsideStrings(body, alias, canonical);
        }
        var sb = new StringBuilder(body.Length);
        bool inString = false;
        int i = 0;
        while (i < body.Length)
        {
            char c = body[i];
            // Each double quote toggles string mode, and text inside quotes is copied unchanged.
            if (c == '"')
            {
                inString = !inString;
                sb.Append(c);
                i++;
                continue;
            }
            // A character that cannot start an identifier is copied as is. So in "3abc" the "3" is
            // copied, and "abc" is then looked up as a word.
            if (inString || (!char.IsLetter(c) && c != '_'))
            {
                sb.Append(c);
                i++;
                continue;
            }
            int start = i;
            while (i < body.Length && (char.IsLetterOrDigit(body[i]) || body[i] == '_'))
                i++;
            string ident = body[start..i];
            // Lookup uses the whole identifier, so "ELSEWHERE" is not changed by the "ELSE" alias.
            // The user dictionary's own comparer decides its case sensitivity. A replacement is
            // appended without being looked up again.
            if (userAliases is not null && userAliases.TryGetValue(ident, out string? canonical))
            {
                sb.Append(canonical);
            }
            else if (WordAliases.TryGetValue(ident, out string? mapped))
            {
                sb.Append(mapped);
            }
            else
            {
                sb.Append(ident);
            }
        }
        return sb.ToString();
    }
    private static string ReplaceWordsOutsideStrings(string body, string alias, string canonical)
    {
        // Regex.Escape writes a space as "\ ", and each of these becomes \s+ so any run of
        // whitespace matches. The lookarounds keep a match from starting or ending inside a longer
        // word.
        var pattern = new Regex(
            @"(?<![\p{L}\p{N}_])" + Regex.Escape(alias).Replace(@"\ ", @"\s+") + @"(?![\p{L}\p{N}_])",
            RegexOptions.IgnoreCase);
        var sb = new StringBuilder(body.Length);
        bool inString = false;
        int spanStart = 0;
        // The body is cut at each double quote. Only the spans outside quotes get the replacement,
        // and the quotes themselves are re-emitted.
        for (int i = 0; i < body.Length; i++)
        {
            if (body[i] != '"') continue;
            string span = body[spanStart..i];
            sb.Append(inString ? span : pattern.Replace(span, canonical));
            sb.Append('"');
            inString = !inString;
            spanStart = i + 1;
        }
        // After an unmatched opening quote, the tail counts as string text and is left unchanged.
        string tail = body[spanStart..];
        sb.Append(inString ? tail : pattern.Replace(tail, canonical));
        return sb.ToString();
    }
    private static (string Body, string? Comment) SplitComment(string line)
    {
        bool inString = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                inString = !inString;
                continue;
            }
            // The returned comment starts with the '#' itself. For `x <- "a#b" # note`, the quoted
            // '#' is skipped and the body is `x <- "a#b" `.
            if (c == '#' && !inString)
            {
                return (line[..i], line[i..]);
            }
        }
        return (line, null);
    }
    private static string StripBom(string s)
        => s.Length > 0 && s[0] == '\uFEFF' ? s[1..] : s;
}
