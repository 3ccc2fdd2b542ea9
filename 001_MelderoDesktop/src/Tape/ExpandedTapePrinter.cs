using System.Text;
using Meldero.Desktop.ViewModels.Tape;
using Meldero.Engine.Connectors.Registry;
using Meldero.Engine.Leibniz.Operators;

namespace Meldero.Desktop.Tape;

/// <summary>
/// Prints the expanded tape on the receipt printer: builds the ESC/POS document (date, lines,
/// grand total, conversion block) to the printer's width and sends it through the <c>print.escpos</c>
/// connector, which frames it as one job (initialise, feed, cut).
/// </summary>
public sealed class ExpandedTapePrinter
{
    private const int DefaultColumns = 32;
    private static readonly byte[] AlignCentre = [0x1B, 0x61, 0x01];
    private static readonly byte[] AlignLeft = [0x1B, 0x61, 0x00];
    private static readonly byte[] BoldOn = [0x1B, 0x45, 0x01];
    private static readonly byte[] BoldOff = [0x1B, 0x45, 0x00];

    private readonly EscPosPrintOperator _print;

    public ExpandedTapePrinter(IConnectorRegistry registry, IConnectorContext context)
    {
        _print = new EscPosPrintOperator(registry, context);
    }

    /// <summary>True when the printer took the document.</summary>
    public async Task<bool> PrintAsync(ExpandedTapeViewModel tape)
    {
        var probe = await _print.ProbeAsync().ConfigureAwait(false);
        var columns = probe.IsSuccess ? (int)probe.Value.AsDecimal : DefaultColumns;
        var result = await _print.PrintAsync(BuildDocument(tape, columns)).ConfigureAwait(false);
        return result.IsSuccess && result.Value.AsBool;
    }

    /// <summary>The paper roll of the print preview as ESC/POS bytes.</summary>
    public static byte[] BuildDocument(ExpandedTapeViewModel tape, int columns = DefaultColumns)
    {
        ArgumentNullException.ThrowIfNull(tape);
        var doc = new List<byte>();
        void Raw(byte[] bytes) => doc.AddRange(bytes);
        void Line(string text) => doc.AddRange(Encoding.UTF8.GetBytes(text + "\n"));
        void Pair(string left, string right)
        {
            var room = Math.Max(1, columns - right.Length - 1);
            left = left.Length > room ? left[..room] : left;
            Line(left.PadRight(room) + " " + right);
        }

        Raw(AlignCentre);
        Line(tape.TodayText);
        Raw(AlignLeft);
        Line(new string('-', columns));
        foreach (var roll in tape.VisibleRolls)
        {
            if (roll.IsTotal)
            {
                Line(new string('-', columns));
                Raw(BoldOn);
                Pair(roll.Label, roll.ValueText);
                Raw(BoldOff);
                continue;
            }
            Pair(roll.Label, roll.ValueText);
            if (roll.HasNote)
                Line("  " + roll.NoteText);
        }
        if (tape.Currency is { } currency && tape.ConversionHeaderText is { } header)
        {
            Line(new string('-', columns));
            Line(header);
            foreach (var target in currency.Targets)
                Pair(target.CurrencyCode + " " + target.RateText + (target.IsStale ? " *" : string.Empty), target.ConvertedText);
        }
        return doc.ToArray();
    }
}
