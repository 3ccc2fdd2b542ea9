using System.Text;

namespace Meldero.Engine.Spreadsheet.Model;

// The sheet name is the display label a cell reference is qualified
// against. Names are case-insensitive identifiers in formulae — the
// comparer below is the single place that comparison policy lives.
public static class SheetName
{
    // The reserved separator between a sheet qualifier and a cell
    // reference. A valid sheet name never contains this character.
    public const char Separator = '!';

    // Case-insensitive identity: a formula's sheet qualifier written
    // `INPUT!...` names the sheet declared `Input`. Ordinal-ignore-case,
    // not CurrentCulture — identifier comparison must not vary by host
    // culture.
    public static StringComparer Comparer => StringComparer.OrdinalIgnoreCase;

    // True when `name` can serve as a sheet identity: non-empty,
    // contains no `!` (the reference separator — a name with one could
    // never be referenced unambiguously), and has no leading/trailing
    // whitespace (identity round-trips exactly).
    public static bool IsValid(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (name.IndexOf(Separator) >= 0) return false;
        // Leading or trailing spaces fail here because trimming would change the name.
        return name.Length == name.Trim().Length;
    }

    // True when `name` contains a character outside the identifier set
    // `A–Z a–z 0–9 _`, or starts with a digit, or is empty (`''`).
    public static bool NeedsQuoting(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (name.Length == 0) return true;
        // A leading digit makes a name like `2024` read like a number or row, so it is always
        // quoted.
        if (char.IsAsciiDigit(name[0])) return true; // quote a leading digit for clarity
        foreach (var c in name)
        {
            // Any non-ASCII letter, space or punctuation forces quoting, even where TrySplit would
            // read it unquoted.
            if (!char.IsAsciiLetterOrDigit(c) && c != '_') return true;
        }
        return false;
    }

    // Quote-and-escape a sheet name so `QualifiedRef.TrySplit` reads it
    // back: the name is wrapped in `'…'` and every embedded `'` is
    // doubled. Names that don't need quoting (see `NeedsQuoting`) are
    // returned unchanged.
    public static string Quote(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!NeedsQuoting(name)) return name;
        var sb = new StringBuilder(name.Length + 2);
        sb.Append('\'');
        foreach (var c in name)
        {
            // Each embedded quote is doubled: `O'Neil` becomes `'O''Neil'`.
            if (c == '\'') sb.Append('\'');
            sb.Append(c);
        }
        sb.Append('\'');
        return sb.ToString();
    }
}
