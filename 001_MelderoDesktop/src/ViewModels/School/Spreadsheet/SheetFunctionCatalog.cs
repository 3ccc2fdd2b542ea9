namespace Meldero.Desktop.ViewModels.School.Spreadsheet;

using Meldero.Desktop.Localisation;
using Meldero.Engine.Spreadsheet.Functions;

/// <summary>
/// The recognised spreadsheet vocabulary rendered in the formula editor's
/// autocomplete popup. Every <see cref="Entry.Name"/> matches an engine canonical
/// name from <see cref="SpreadsheetFunctionNames"/>, so the autocomplete can only
/// suggest names the evaluator resolves. The function count shown in the panel is
/// this catalogue's length.
/// </summary>
public static class SheetFunctionCatalog
{
    /// <summary>One recognised function — its name and the EN-US one-liner shown beside it.</summary>
    public sealed class Entry
    {
        /// <summary>
        /// The EN-US source is stored instead of translated text, so Hint is translated again on
        /// every read and follows the current language.
        /// </summary>
        private readonly string _hint;

        public Entry(string name, string hint)
        {
            Name = name;
            _hint = hint;
        }

        public string Name { get; }

        /// <summary>The EN-US template source; localised at display time.</summary>
        public string Hint => StringTranslate.Tr(_hint);
    }

    /// <summary>
    /// Every function the engine recognises, in the order the autocomplete lists them.
    /// Each <see cref="Entry.Name"/> is asserted to be an engine canonical name in the
    /// static constructor below — a rename in the engine fails the app loudly at first
    /// use rather than silently suggesting a function nothing evaluates.
    /// </summary>
    private static readonly IReadOnlyList<Entry> Catalog =
    [
        new("SUM", "SUM(range) — add all the values in a range"),
        new("AVERAGE", "AVERAGE(range) — the arithmetic mean (alias MEAN)"),
        new("MEDIAN", "MEDIAN(range) — the middle value"),
        new("MIN", "MIN(range) — the smallest value"),
        new("MAX", "MAX(range) — the largest value"),
        new("PRODUCT", "PRODUCT(range) — multiply all the values"),
        new("COUNT", "COUNT(range) — how many numbers are in a range"),
        new("COUNTA", "COUNTA(range) — how many non-empty cells"),
        new("COUNTBLANK", "COUNTBLANK(range) — how many empty cells"),
        new("COUNTIF", "COUNTIF(range, condition) — count values that pass a test"),
        new("STDEV", "STDEV(range) — sample standard deviation (÷ n−1)"),
        new("STDEVP", "STDEVP(range) — population standard deviation (÷ n)"),
        new("VAR", "VAR(range) — sample variance (÷ n−1)"),
        new("VARP", "VARP(range) — population variance (÷ n)"),
        new("ROUND", "ROUND(x, n) — round to n decimal places"),
        new("ROUNDUP", "ROUNDUP(x, n) — round away from zero"),
        new("ROUNDDOWN", "ROUNDDOWN(x, n) — round toward zero"),
        new("TRUNC", "TRUNC(x) — drop the fractional part"),
        new("FLOOR", "FLOOR(x) — round down to a whole number"),
        new("CEILING", "CEILING(x) — round up to a whole number"),
        new("ABS", "ABS(x) — the absolute value"),
        new("SQRT", "SQRT(x) — the square root"),
        new("POWER", "POWER(x, y) — x raised to the power y"),
        new("INT", "INT(x) — the integer part toward −∞"),
        new("MOD", "MOD(x, y) — the remainder of x ÷ y"),
        new("AND", "AND(a, b, …) — true when every test is true"),
        new("OR", "OR(a, b, …) — true when any test is true"),
        new("NOT", "NOT(a) — invert a true/false value"),
        new("MODE", "MODE(range) — the most frequent value"),
        new("QUARTILE", "QUARTILE(range, q) — the q-th quartile"),
        new("RANK", "RANK(x, range) — x's position in a range"),
        new("LARGE", "LARGE(range, k) — the k-th largest value"),
        new("SMALL", "SMALL(range, k) — the k-th smallest value"),
        new("SUMIF", "SUMIF(range, condition) — add values that pass a test"),
        new("AVERAGEIF", "AVERAGEIF(range, condition) — mean of values that pass a test"),
        new("SUMPRODUCT", "SUMPRODUCT(a, b) — sum of element-wise products"),
        new("LOOKUP", "LOOKUP(x, in, out) — find x and return the matching value"),
        new("LEN", "LEN(text) — the number of characters"),
        new("LEFT", "LEFT(text, n) — the first n characters"),
        new("RIGHT", "RIGHT(text, n) — the last n characters"),
        new("MID", "MID(text, start, n) — n characters from a position"),
        new("CONCAT", "CONCAT(a, b, …) — join text together"),
        new("TRIM", "TRIM(text) — remove leading/trailing spaces"),
        new("UPPER", "UPPER(text) — convert to upper case"),
        new("LOWER", "LOWER(text) — convert to lower case"),
        new("CORREL", "CORREL(x, y) — the correlation coefficient r"),
        new("SLOPE", "SLOPE(y, x) — the regression line gradient"),
        new("INTERCEPT", "INTERCEPT(y, x) — the regression line intercept"),
        new("RSQ", "RSQ(y, x) — the coefficient of determination R²"),
    ];

    /// <summary>
    /// Runs once, before the class is first used. Every entry must canonicalise to exactly itself
    /// under an ordinal, case-sensitive compare, so an alias or a differently cased name is
    /// rejected. The exception surfaces as TypeInitializationException, and the type stays unusable
    /// for the rest of the process.
    /// </summary>
    static SheetFunctionCatalog()
    {
        foreach (var entry in Catalog)
        {
            if (!SpreadsheetFunctionNames.TryCanonicalise(entry.Name, out var canonical)
                || !string.Equals(canonical, entry.Name, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"SheetFunctionCatalog entry '{entry.Name}' is not an engine canonical function name.");
            }
        }
    }

    /// <summary>How many functions the formula editor recognises.</summary>
    public static int TotalFunctionCount => Catalog.Count;

    /// <summary>Every entry, in display order.</summary>
    public static IReadOnlyList<Entry> All => Catalog;

    /// <summary>
    /// The catalogue filtered to a typed prefix — case-insensitive against the
    /// canonical name or any engine alias. An empty or whitespace prefix returns
    /// everything.
    /// </summary>
    public static IReadOnlyList<Entry> Filter(string prefix)
    {
        // Null is covered here as well. The shared catalogue instance is returned, not a copy.
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return Catalog;
        }

        // Only the ends are trimmed: " su " matches SUM, but "s um" matches nothing.
        var trimmed = prefix.Trim();
        var matches = new List<Entry>();
        foreach (var entry in Catalog)
        {
            // A name match and an alias match test the same entry in a single pass, so the entry
            // is added only once. Catalogue order is preserved.
            if (entry.Name.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase)
                || SpreadsheetFunctionNames.AliasesOf(entry.Name)
                    .Any(alias => alias.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase)))
            {
                matches.Add(entry);
            }
        }

        // A fresh list, which is empty when no name or alias starts with the prefix.
        return matches;
    }
}
