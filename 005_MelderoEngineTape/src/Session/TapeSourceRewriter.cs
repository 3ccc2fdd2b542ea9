/*
 * Rewrites a tape expression so that given names drop out, either by cutting each name along with
 * the operator that ties it to its neighbours or by replacing it with 0. Both paths split off a
 * trailing "-> target" suffix, tokenize the body, edit the token list, reassemble it with
 * normalized spacing and re-append the suffix. When nothing matches, they return the original
 * string and false.
 */
using System.Text;

namespace Meldero.Engine.Tape.Session;

/// <summary>
/// Removes a referenced name's additive syntactic extent from a tape source,
/// preserving the trailing assignment segment. Removal is restricted to
/// non-function names.
/// </summary>
internal static class TapeSourceRewriter
{
    private const string AssignArrow = "->";

    /// <summary>Removes the additive extents of names; returns (source, changed).</summary>
    public static (string Source, bool Changed) RemoveTerms(string source, IReadOnlySet<string> names)
    {
        (string body, string suffix) = SplitAssignment(source);
        List<string> tokens = Tokenize(body);
        // Calls that are empty in the source are joined into one operand token, so only groups
        // emptied by removal are collapsed later.
        for (int i = tokens.Count - 2; i >= 1; i--)
        {
            // Walking backwards means the two removed tokens never shift an index still to be
            // visited.
            if (tokens[i] == "(" && tokens[i + 1] == ")" && IsIdentifier(tokens[i - 1]))
            {
                tokens[i - 1] += "()";
                tokens.RemoveRange(i, 2);
            }
        }
        int removed = 0;
        // Each pass removes the first remaining match and rescans, since every removal shifts
        // later positions.
        while (true)
        {
            int index = FindRemovableIdentifier(tokens, names);
            if (index < 0) { break; }
            RemoveTermSpan(tokens, index, index);
            removed++;
        }
        if (removed == 0) { return (source, false); }
        bool cleaned;
        do
        {
            // The non-short-circuit | runs both cleanups on each pass until neither changes
            // anything, since dropping a comma can leave an empty group and collapsing a group can
            // strand a comma.
            cleaned = CleanupCommas(tokens) | CollapseEmptyGroup(tokens);
        }
        while (cleaned);
        CleanupDanglingOperators(tokens);
        // "f(x) -> y" with {x} leaves [f, (, )], which the group collapse clears entirely, so the
        // body becomes 0 and the result is "0 -> y".
        string rewritten = (tokens.Count == 0 ? "0" : Reassemble(tokens)) + suffix;
        return (rewritten, true);
    }

    /// <summary>Replaces standalone names with literal zero; returns (source, changed).</summary>
    public static (string Source, bool Changed) SubstituteZero(string source, IReadOnlySet<string> names)
    {
        (string body, string suffix) = SplitAssignment(source);
        List<string> tokens = Tokenize(body);
        bool changed = false;
        // Names directly before "(" stay as calls: "a + f(a)" with {a, f} becomes "0 + f(0)".
        for (int i = 0; i < tokens.Count; i++)
        {
            if (IsRemovableAt(tokens, i, names))
            {
                tokens[i] = "0";
                changed = true;
            }
        }
        return changed ? (Reassemble(tokens) + suffix, true) : (source, false);
    }

    /// <summary>
    /// Only the last "-&gt;" counts, and only when it is not at the start and is followed by a
    /// single identifier; "a+b-&gt;c" yields body "a+b" and suffix " -&gt; c".
    /// </summary>
    private static (string Body, string Suffix) SplitAssignment(string source)
    {
        string trimmed = source.Trim();
        int arrow = trimmed.LastIndexOf(AssignArrow, StringComparison.Ordinal);
        if (arrow > 0)
        {
            string target = trimmed[(arrow + AssignArrow.Length)..].Trim();
            if (target.Length > 0 && IsIdentifier(target))
            {
                return (trimmed[..arrow].Trim(), " " + AssignArrow + " " + target);
            }
        }
        return (trimmed, string.Empty);
    }

    /// <summary>
    /// Whitespace is dropped. A name starts with a letter or underscore, and a number starts with a
    /// digit or with a dot before a digit, then absorbs later digits and dots. Any other character
    /// is its own token.
    /// </summary>
    private static List<string> Tokenize(string expression)
    {
        List<string> tokens = [];
        int i = 0;
        while (i < expression.Length)
        {
            char c = expression[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i < expression.Length
                    && (char.IsLetterOrDigit(expression[i]) || expression[i] == '_')) { i++; }
                tokens.Add(expression[start..i]);
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < expression.Length && char.IsDigit(expression[i + 1])))
            {
                int start = i;
                while (i < expression.Length && (char.IsDigit(expression[i]) || expression[i] == '.')) { i++; }
                tokens.Add(expression[start..i]);
                continue;
            }
            tokens.Add(c.ToString());
            i++;
        }
        return tokens;
    }

    private static bool IsIdentifier(string token)
    {
        if (token.Length == 0 || (!char.IsLetter(token[0]) && token[0] != '_')) { return false; }
        foreach (char c in token)
        {
            if (!char.IsLetterOrDigit(c) && c != '_') { return false; }
        }
        return true;
    }

    private static bool IsOperator(string token) => token is "+" or "-" or "*" or "/" or "%" or "^";

    private static bool IsMultiplicative(string token) => token is "*" or "/" or "%" or "^";

    /// <summary>
    /// True for a token that can end a left operand, which makes a following sign binary: ")", a
    /// name or a number.
    /// </summary>
    private static bool IsOperandEnd(string token) => token == ")" || (!IsOperator(token) && token != "(" && token != ",");

    private static int FindRemovableIdentifier(List<string> tokens, IReadOnlySet<string> names)
    {
        for (int i = 0; i < tokens.Count; i++)
        {
            if (IsRemovableAt(tokens, i, names)) { return i; }
        }
        return -1;
    }

    /// <summary>
    /// Requiring no following "(" keeps function names, and joined "f()" tokens also fail
    /// IsIdentifier.
    /// </summary>
    private static bool IsRemovableAt(List<string> tokens, int i, IReadOnlySet<string> names)
        => IsIdentifier(tokens[i])
        && names.Contains(tokens[i])
        && (i + 1 >= tokens.Count || tokens[i + 1] != "(");

    /// <summary>Removes the additive extent covering the term at start..end.</summary>
    private static void RemoveTermSpan(List<string> tokens, int start, int end)
    {
        string? before = start - 1 >= 0 ? tokens[start - 1] : null;
        string? after = end + 1 < tokens.Count ? tokens[end + 1] : null;
        bool signedBefore = before is not null && IsOperator(before);
        // In "-x" or "(-x" the sign is unary; after "a" or ")" it is binary.
        bool binaryBefore = signedBefore && start - 2 >= 0 && IsOperandEnd(tokens[start - 2]);
        if (after is not null && IsMultiplicative(after))
        {
            // A following "*" is removed with the term: "x * 3" with {x} leaves "3". Before "/",
            // "%" or "^" the term becomes "1": "x / 3" with {x} leaves "1 / 3".
            if (after == "*") { tokens.RemoveRange(start, end - start + 2); }
            else { tokens.RemoveRange(start, end - start + 1); tokens.Insert(start, "1"); }
        }
        else if (signedBefore && binaryBefore && IsMultiplicative(before!))
        {
            // "2 * x" with {x} leaves "2".
            tokens.RemoveRange(start - 1, end - start + 2);
        }
        else if (signedBefore && !binaryBefore)
        {
            // A unary sign goes with the term, plus any "+" then left in its place: "-x + y" with
            // {x} leaves "y".
            tokens.RemoveRange(start - 1, end - start + 2);
            if (start - 1 < tokens.Count && tokens[start - 1] == "+") { tokens.RemoveAt(start - 1); }
        }
        else if (signedBefore && binaryBefore)
        {
            // "a + b" with {b} leaves "a".
            tokens.RemoveRange(start - 1, end - start + 2);
        }
        else if (after == "+")
        {
            // A term with no sign before it takes a following "+": "x + y" with {x} leaves "y",
            // while "x - y" leaves "- y".
            tokens.RemoveRange(start, end - start + 2);
        }
        else
        {
            tokens.RemoveRange(start, end - start + 1);
        }
    }

    private static bool CleanupCommas(List<string> tokens)
    {
        // Stray or adjacent commas created by functional-argument removal.
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i] != ",") { continue; }
            // "max(x, 1)" with {x} leaves a comma right after "(", which is removed here to give
            // "max(1)"; one comma goes per call.
            bool leading = i - 1 >= 0 && (tokens[i - 1] == "(" || tokens[i - 1] == ",");
            bool trailing = i + 1 >= tokens.Count || tokens[i + 1] == ")";
            if (leading || trailing)
            {
                tokens.RemoveAt(i);
                return true;
            }
        }
        return false;
    }

    private static bool CollapseEmptyGroup(List<string> tokens)
    {
        for (int i = 0; i + 1 < tokens.Count; i++)
        {
            if (tokens[i] == "(" && tokens[i + 1] == ")")
            {
                int removeStart = i;
                // An emptied call's name goes with it, and RemoveTermSpan also takes the operator
                // joining the call to its neighbours, as it would for a plain term.
                if (i - 1 >= 0 && IsIdentifier(tokens[i - 1])) { removeStart = i - 1; }
                RemoveTermSpan(tokens, removeStart, i + 1);
                return true;
            }
        }
        return false;
    }

    private static void CleanupDanglingOperators(List<string> tokens)
    {
        bool changed;
        do
        {
            changed = false;
            for (int i = tokens.Count - 1; i >= 0; i--)
            {
                if (!IsOperator(tokens[i])) { continue; }
                bool dangleEnd = i == tokens.Count - 1 || tokens[i + 1] == ")" || tokens[i + 1] == ",";
                bool dangleStart = i == 0 || tokens[i - 1] == "(" || tokens[i - 1] == ",";
                // Operators before ")", "," or the end always go; at the start or after "(" or ","
                // only non-minus ones go, since "-" may be unary. Scanning backward and repeating
                // handles chains of operators.
                if (dangleEnd || (dangleStart && tokens[i] != "-"))
                {
                    tokens.RemoveAt(i);
                    changed = true;
                }
            }
        }
        while (changed);
    }

    private static string Reassemble(List<string> tokens)
    {
        StringBuilder builder = new();
        for (int i = 0; i < tokens.Count; i++)
        {
            if (builder.Length > 0 && NeedsSpaceBefore(tokens, i))
            {
                builder.Append(' ');
            }
            builder.Append(tokens[i]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Tokens [f, (, a, ",", b, )] reassemble as "f(a, b)"; all other neighbouring tokens get one
    /// space between them.
    /// </summary>
    private static bool NeedsSpaceBefore(List<string> tokens, int i)
    {
        string current = tokens[i];
        string previous = tokens[i - 1];
        if (current == ")" || current == ",") { return false; }
        if (previous == "(") { return false; }
        if (current == "(" && IsIdentifier(previous)) { return false; }
        return true;
    }
}
