namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

using Meldero.Desktop.Input;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Spreadsheet;
using Meldero.Engine.Spreadsheet.Functions;

/// <summary>
/// Suggestion for a MISSPELLED function name: given what the person typed, the
/// recognised function it most plausibly meant. A small fixed vocabulary searched
/// by a bounded case-insensitive edit distance.
/// </summary>
public static class SheetNameSuggestion
{
    /// <summary>Edits (insert/delete/substitute) beyond which no suggestion is offered.</summary>
    private const int MaxDistance = 2;

    /// <summary>
    /// The recognised name closest to <paramref name="typedName"/> within
    /// <see cref="MaxDistance"/> edits, or <see langword="null"/> when nothing is
    /// plausibly meant (or the name already resolves, e.g. an engine alias).
    /// Ties break toward the vocabulary's own order.
    /// </summary>
    public static string? Suggest(string? typedName)
    {
        // Null, empty or whitespace input never produces a suggestion.
        if (string.IsNullOrWhiteSpace(typedName))
        {
            return null;
        }

        var typed = typedName.Trim();
        if (SpreadsheetFunctionNames.TryCanonicalise(typed, out _))
        {
            // Already a recognised name or engine alias — nothing is wrong to suggest.
            return null;
        }

        // The first candidate is scored with cap int.MaxValue. The early exit can never fire then,
        // so cap + 1 cannot overflow.
        string? best = null;
        int bestDistance = int.MaxValue;
        foreach (var candidate in SpreadsheetFunctionNames.CanonicalNames)
        {
            // A length gap above MaxDistance already needs more than two insertions or deletions.
            // For example, a 3-letter input skips COUNTBLANK without running the distance.
            if (Math.Abs(candidate.Length - typed.Length) > MaxDistance)
            {
                continue;
            }

            // Passing the best distance so far as the cap lets a hopeless candidate stop early.
            // Its result is then only known to exceed the cap.
            var distance = Levenshtein(typed, candidate, bestDistance);
            // The strict < keeps the earlier candidate on a tie, so equal distances resolve to
            // CanonicalNames order.
            if (distance < bestDistance && distance <= MaxDistance)
            {
                bestDistance = distance;
                best = candidate;
                if (distance == 1)
                {
                    // Distance 1 is the common misspelling (a doubled or dropped
                    // letter); nothing closer is possible, so the tie-break is settled.
                    break;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Case-insensitive Levenshtein distance with an early-exit <paramref name="cap"/>
    /// (returns some value strictly greater than <paramref name="cap"/> once it is
    /// provably exceeded).
    /// </summary>
    private static int Levenshtein(string a, string b, int cap)
    {
        // Two rows of n + 1 values, swapped after each pass, keep memory linear in b's length.
        var m = a.Length;
        var n = b.Length;
        // An empty side returns before any cap check, so this result can exceed cap. The caller's
        // <= MaxDistance test still filters it.
        if (m == 0)
        {
            return n;
        }

        if (n == 0)
        {
            return m;
        }

        var previous = new int[n + 1];
        var current = new int[n + 1];
        for (var j = 0; j <= n; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= m; i++)
        {
            current[0] = i;
            var rowMin = current[0];
            // Each pair of characters is compared after ToUpperInvariant, so "sum" against "SUM"
            // gives 0.
            var ai = char.ToUpperInvariant(a[i - 1]);
            for (var j = 1; j <= n; j++)
            {
                var cost = ai == char.ToUpperInvariant(b[j - 1]) ? 0 : 1;
                // Deletion, insertion and substitution in that order; substituting an equal
                // character costs 0.
                var value = Math.Min(
                    Math.Min(previous[j] + 1, current[j - 1] + 1),
                    previous[j - 1] + cost);
                current[j] = value;
                if (value < rowMin)
                {
                    rowMin = value;
                }
            }

            // The minimum of a row never drops in later rows, so cap + 1 is returned instead of
            // the true distance.
            if (rowMin > cap)
            {
                // Every path through later rows is at least this large: provably over the cap.
                return cap + 1;
            }

            (previous, current) = (current, previous);
        }

        // After the final swap the last computed row is in previous. For example, "SUMM" against
        // "SUM" gives 1.
        return previous[n];
    }
}

/// <summary>
/// Display formatting for spreadsheet values, built on <see cref="DisplayNumberFormatter"/>
/// so the person's grouping and decimal-separator settings apply here as well.
/// </summary>
/// <remarks>
/// A computed RESULT is rounded to fixed decimal places (Fix mode), dropping float
/// noise from arithmetic while keeping the grouping/decimal-separator preference.
/// A CONSTANT or a working value is formatted in Norm mode, never rounded.
/// </remarks>
public sealed class SheetNumberFormatter
{
    /// <summary>
    /// One formatter rounds computed results and one shows exact values. Both share the same
    /// separator and grouping settings.
    /// </summary>
    private readonly DisplayNumberFormatter _fixed;
    private readonly DisplayNumberFormatter _natural;

    /// <summary>The fixed decimal-place count applied to computed results.</summary>
    public const int DefaultFixedDigits = 1;

    /// <summary>Max collection elements rendered before an ellipsis — bounds a huge intermediate bag so the cell stays readable.</summary>
    private const int BagElementCap = 8;

    /// <summary>Max nested-collection depth rendered before <c>[…]</c>.</summary>
    private const int BagDepthCap = 3;

    /// <summary>The genuine minus sign (U+2212), distinct from the hyphen-minus.</summary>
    public const char MinusSign = '\u2212';

    public SheetNumberFormatter(DisplayFormatSettings? settings = null)
    {
        // FixDigits reads settings, not source, so a null argument always gives
        // DefaultFixedDigits. For example, 3.14159 then shows with one decimal place.
        var source = settings ?? new DisplayFormatSettings();
        // The computed-RESULT path forces Fix mode, keeping the person's own fixed-digit
        // count only when their settings are already in Fix mode; the constant/working
        // path uses Norm mode with the same separators and grouping.
        _fixed = new DisplayNumberFormatter(new DisplayFormatSettings
        {
            Mode = DisplayNumberMode.Fix,
            FixDigits = settings?.Mode == DisplayNumberMode.Fix ? settings.FixDigits : DefaultFixedDigits,
            DecimalSeparator = source.DecimalSeparator,
            Grouping = source.Grouping,
            GroupingSize = source.GroupingSize,
        });
        _natural = new DisplayNumberFormatter(new DisplayFormatSettings
        {
            Mode = DisplayNumberMode.Norm,
            DecimalSeparator = source.DecimalSeparator,
            Grouping = source.Grouping,
            GroupingSize = source.GroupingSize,
        });
    }

    /// <summary>
    /// Formats a CONSTANT cell's evaluated body for display — only ever an instant
    /// formatting of that exact value, never a roundoff of it.
    /// </summary>
    public string FormatConstant(Value value) => Format(value, computed: false);

    /// <summary>
    /// Formats a computed cell RESULT (a formula's own evaluated result) for
    /// display — rounds away float noise (<see cref="DefaultFixedDigits"/> decimals,
    /// unless the person's own <see cref="DisplayFormatSettings"/> are in Fix mode with
    /// their own fixed-decimals count).
    /// </summary>
    public string FormatFormulaResult(Value value) => Format(value, computed: true);

    /// <summary>Formats a working row's right-hand side — the raw value, never rounded.</summary>
    public string FormatWorking(Value value) => Format(value, computed: false);

    /// <summary>
    /// Formats a bare decimal through the fixed (rounding) formatter — for callers
    /// holding a plain number rather than a full Value.
    /// </summary>
    public string FormatDecimal(decimal value) => _fixed.Format(value).Text;

    /// <summary>
    /// Top-level values start at depth 0, and each enclosing bag adds one level.
    /// </summary>
    private string Format(Value value, bool computed) => Format(value, computed, 0);

    /// <summary>Recursive formatter — <paramref name="computed"/> routes a number through the fixed (rounding) or natural (instant) formatter.</summary>
    private string Format(Value value, bool computed, int depth)
    {
        var formatter = computed ? _fixed : _natural;
        var kind = value.Kind;
        // Rational and Surd values go through the same numeric formatter as plain numbers.
        if (kind is ValueKind.Decimal or ValueKind.Rational or ValueKind.BigInteger)
        {
            return formatter.Format(value).Text;
        }

        if (kind == ValueKind.Bool)
        {
            // Logical values always print as upper-case TRUE or FALSE, and are not translated.
            return value.AsBool ? "TRUE" : "FALSE";
        }

        if (kind == ValueKind.Text)
        {
            return value.AsText;
        }

        if (kind == ValueKind.Missing)
        {
            return string.Empty;
        }

        if (kind == ValueKind.Bag)
        {
            return FormatBag(value, computed, depth);
        }

        // Any other kind is shown as its enum name rather than a value.
        return value.Kind.ToString();
    }

    /// <summary>
    /// A COLLECTION — never reduced to a representative value. Rendered as
    /// comma-joined members wrapped in <c>[…]</c>, bounded to
    /// <see cref="BagElementCap"/> members / <see cref="BagDepthCap"/> nested
    /// depth with an ellipsis so a huge intermediate bag cannot wreck the cell.
    /// </summary>
    private string FormatBag(Value value, bool computed, int depth)
    {
        // Bags at depths 0 to 2 print their members, and a bag reached at depth 3 collapses. So
        // four nested bags around 1 render as "[[[[…]]]]".
        if (depth >= BagDepthCap)
        {
            return "[…]";
        }

        var elements = value.AsBag;
        // The extra slot is for the trailing ellipsis.
        var rendered = new List<string>(Math.Min(elements.Count, BagElementCap) + 1);
        for (var i = 0; i < elements.Count && i < BagElementCap; i++)
        {
            rendered.Add(Format(elements[i], computed, depth + 1));
        }

        // With 10 members, the first 8 print and then "…": "[1, 2, 3, 4, 5, 6, 7, 8, …]".
        if (elements.Count > BagElementCap)
        {
            rendered.Add("…");
        }

        var inner = string.Join(", ", rendered);
        return "[" + inner + "]";
    }

    /// <summary>
    /// Whether a formatted number's display string starts with the genuine minus
    /// sign (U+2212). The UI binds this to a negative tint.
    /// </summary>
    public static bool IsNegative(string formatted)
        => formatted.Length > 0 && formatted[0] == MinusSign;
}
