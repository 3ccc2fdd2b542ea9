/*
 * Turns DisplayFormatSettings into one NumberFormatConfig at construction and uses it to build
 * DisplayNumber records (styled runs, joined text and a sign flag) for decimals, big integers and
 * other Value kinds. The config is not rebuilt afterwards, so applying changed settings takes a
 * new formatter.
 */
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Display;

namespace Meldero.Desktop.Input;

/// <summary>Formats numbers for the display with the person's <see cref="DisplayFormatSettings"/>.</summary>
public sealed class DisplayNumberFormatter
{
    private readonly NumberFormatConfig _config;

    public DisplayNumberFormatter(DisplayFormatSettings settings)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Any grouping other than comma, dot or space turns grouping off; the comma is then only a
        // placeholder that is not used.
        var (group, useGroup) = settings.Grouping switch
        {
            DigitGrouping.Comma => (',', true),
            DigitGrouping.Dot => ('.', true),
            DigitGrouping.Space => (' ', true),
            _ => (',', false),
        };
        // Any mode other than Fix maps to Norm; an empty separator falls back to '.', and only its
        // first character is used; a group size of zero or less becomes 3.
        _config = new NumberFormatConfig(
            settings.Mode == DisplayNumberMode.Fix ? DisplayMode.Fix : DisplayMode.Norm,
            settings.FixDigits,
            settings.RoundingMode,
            string.IsNullOrEmpty(settings.DecimalSeparator) ? '.' : settings.DecimalSeparator[0],
            group,
            settings.GroupingSize > 0 ? settings.GroupingSize : 3,
            useGroup);
    }

    public DisplayFormatSettings Settings { get; }

    public DisplayNumber Format(decimal value) => From(NumberFormatter.FormatRuns(value, _config));

    /// <summary>Numbers go through the number format; other kinds show their kind's name.</summary>
    public DisplayNumber Format(Value value) => value.Kind switch
    {
        ValueKind.Decimal => Format(value.AsDecimal),
        ValueKind.BigInteger => From(NumberFormatter.FormatRuns(value.AsBigInteger, _config)),
        _ => From(new[] { new FormattedRun(value.Kind.ToString(), false, false) }),
    };

    /// <summary>
    /// A run flagged as exponent gets "^" after it in the joined text; the sign comes from the
    /// first run, and an empty run list counts as not negative.
    /// </summary>
    private static DisplayNumber From(IReadOnlyList<FormattedRun> runs) =>
        new(runs, string.Concat(runs.Select(r => r.IsExponent ? r.Text + "^" : r.Text)), runs.Count > 0 && runs[0].IsNegativeGlyph);
}
