using System.Collections.ObjectModel;
using Meldero.Build;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.School.Statistics;

/// <summary>
/// Right panel of Statistics: the descriptive-statistics table for whichever lists are currently selected.
/// Each row pairs a short label (translated through <c>Tr()</c> where it is a word) with the value string
/// produced by the shared <c>StatFormat.Number</c> formatter.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class StatCalcViewModel : ObservableObject
{
    /// <summary>
    /// Group name shown at the top of the panel, formatted by the caller.
    /// </summary>
    [ObservableProperty] private string _source = string.Empty;

    /// <summary>
    /// True when the host view should render the two-variable layout. Set by the caller.
    /// </summary>
    [ObservableProperty] private bool _isTwoVar;

    /// <summary>
    /// True when single-variable statistics are present; the host shows the rows or a placeholder.
    /// </summary>
    [ObservableProperty] private bool _hasData;

    /// <summary>Rows of the single-variable section.</summary>
    public ObservableCollection<StatCell> OneVarCells { get; } = new();

    /// <summary>Section-2's X-list-prefixed rows in the two-variable layout. Empty in single-section mode.</summary>
    public ObservableCollection<StatCell> TwoVarXCells { get; } = new();

    /// <summary>Section-2's Y-list-prefixed rows in the two-variable layout. Empty in single-section mode.</summary>
    public ObservableCollection<StatCell> TwoVarYCells { get; } = new();

    /// <summary>Section-2's joint block (Σxy, r, n). Empty in single-section mode.</summary>
    public ObservableCollection<StatCell> TwoVarJointCells { get; } = new();

    /// <summary>
    /// Rebuilds the panel from scratch. A null summary leaves its section empty, and either summary
    /// can be present without the other. IsTwoVar is not touched here.
    /// </summary>
    public void Update(
        Meldero.Desktop.Statistics.OneVarSummary? one,
        Meldero.Desktop.Statistics.TwoVarSummary? two)
    {
        // Rebuild all four row sets on every call.
        OneVarCells.Clear();
        TwoVarXCells.Clear();
        TwoVarYCells.Clear();
        TwoVarJointCells.Clear();
        // HasData follows only the single-variable summary, so a call with only two-variable data
        // still reports false.
        HasData = one is not null;

        if (one is not null)
        {
            // The single-var section always carries the same 12 rows. n stays integer; everything else goes
            // through the shared formatter.
            OneVarCells.Add(new StatCell("n", one.N.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // Only word labels go through Tr(); symbols such as Σx and Q1 are shown as they are.
            // Rows appear in the order they are added.
            OneVarCells.Add(new StatCell(Localisation.StringTranslate.Tr("x̄ (mean)"), StatFormat.Number(one.Mean), Mathematical: true));
            OneVarCells.Add(new StatCell("Σx", StatFormat.Number(one.SumX)));
            OneVarCells.Add(new StatCell("Σx²", StatFormat.Number(one.SumX2)));
            OneVarCells.Add(new StatCell(Localisation.StringTranslate.Tr("sₓ (sample SD)"), StatFormat.Number(one.SampleSd)));
            OneVarCells.Add(new StatCell(Localisation.StringTranslate.Tr("σₓ (pop. SD)"), StatFormat.Number(one.PopulationSd)));
            OneVarCells.Add(new StatCell("minX", StatFormat.Number(one.Min)));
            OneVarCells.Add(new StatCell("Q1", StatFormat.Number(one.Q1)));
            OneVarCells.Add(new StatCell(Localisation.StringTranslate.Tr("median"), StatFormat.Number(one.Median)));
            OneVarCells.Add(new StatCell("Q3", StatFormat.Number(one.Q3)));
            OneVarCells.Add(new StatCell("maxX", StatFormat.Number(one.Max)));
            OneVarCells.Add(new StatCell(Localisation.StringTranslate.Tr("range"), StatFormat.Number(one.Range)));
        }

        // Filled independently of the single-variable section, so both sections can hold rows
        // after one call.
        if (two is not null)
        {
            // X-list block: x̄ Σx Σx² sₓ. Y-list block is the symmetric set on Y. The joint block
            // holds Σxy, r and the pair count n.
            TwoVarXCells.Add(new StatCell("x̄", StatFormat.Number(two.MeanX)));
            TwoVarXCells.Add(new StatCell("Σx", StatFormat.Number(two.SumX)));
            TwoVarXCells.Add(new StatCell("Σx²", StatFormat.Number(two.SumX2)));
            TwoVarXCells.Add(new StatCell("sₓ", StatFormat.Number(two.SampleSdX)));

            TwoVarYCells.Add(new StatCell("ȳ", StatFormat.Number(two.MeanY)));
            TwoVarYCells.Add(new StatCell("Σy", StatFormat.Number(two.SumY)));
            TwoVarYCells.Add(new StatCell("Σy²", StatFormat.Number(two.SumY2)));
            // Unicode has no subscript small y, so this label is plain "sy" unlike "sₓ".
            TwoVarYCells.Add(new StatCell("sy", StatFormat.Number(two.SampleSdY)));

            TwoVarJointCells.Add(new StatCell("Σxy", StatFormat.Number(two.SumXY)));
            // The mean and r are the only rows flagged Mathematical.
            TwoVarJointCells.Add(new StatCell(Localisation.StringTranslate.Tr("r (correlation)"), StatFormat.Number(two.R), Mathematical: true));
            // The pair count uses the invariant culture, like the single-variable n, so it does
            // not depend on the user's locale.
            TwoVarJointCells.Add(new StatCell("n", two.N.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}
