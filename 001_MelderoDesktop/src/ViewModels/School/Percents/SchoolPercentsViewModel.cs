/*
 * Keeps one list of value rows per tile in a dictionary, so typed text survives a switch of tile,
 * and mirrors the current tile's list into EntryRows. Any edit to a row's Text runs Recompute.
 * Recompute resets the rows and outputs, then calls the tile's method. That method returns null
 * when there is too little input, an empty list after Fail, or the steps of a result. The steps
 * become _allSteps, with the first one already in Steps. Recompute then raises change notices for
 * every computed property by name, since none of them notify on their own.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Meldero.Engine.Leibniz;
using Meldero.Desktop.Localisation;

namespace Meldero.Desktop.ViewModels.School.Percents;

/// <summary>
/// The School Percents surface, three tiles over the typed values A, B…: Compare solves
/// "n % of A = B" for whichever of the three is left empty; Share of total gives each value's share
/// as a strip and on the 100-grid; What if applies a change and then a second one. The arithmetic
/// and its phrases are Leibniz's <see cref="PercentSay"/>. Training mode reveals the steps one by one.
/// </summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed partial class SchoolPercentsViewModel : ObservableObject
{
    /// <summary>
    /// Caps only the Share tile, through CanAddValue. At 8 rows the add button hides, so
    /// AddValueLabel never has to show a letter past H.
    /// </summary>
    private const int MaxValues = 8;
    private static readonly IBrush Ink = new SolidColorBrush(Color.Parse("#6B6F6D"));

    /// <summary>
    /// The per-tile row lists that outlive a switch of mode. AddValue appends to both this list and
    /// EntryRows so the two stay alike.
    /// </summary>
    private readonly Dictionary<PercentMode, List<PercentValueVm>> _rows = new();
    /// <summary>
    /// The full step list of the last Recompute; Steps holds a prefix of it.
    /// </summary>
    private List<PercentSay> _allSteps = [];

    [ObservableProperty] private PercentMode _mode;
    [ObservableProperty] private PercentValueVm? _focusedRow;
    [ObservableProperty] private bool _trainingMode;
    [ObservableProperty] private bool _showEmpty = true;
    [ObservableProperty] private bool _showErrorBody;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private PercentGroup? _compareGroupRatio;
    [ObservableProperty] private PercentGroup? _compareGroupDiff;
    [ObservableProperty] private PercentGroup? _compareGroupTotal;
    [ObservableProperty] private PercentGrid? _grid;
    [ObservableProperty] private IReadOnlyList<PercentSegment> _shareSegments = [];
    [ObservableProperty] private IReadOnlyList<PercentBarItem> _gridBars = [];
    [ObservableProperty] private IReadOnlyList<PercentSay> _shareSideSentences = [];
    [ObservableProperty] private IReadOnlyList<PercentStat> _shareReadout = [];
    [ObservableProperty] private IReadOnlyList<PercentStat> _whatIfCells = [];
    [ObservableProperty] private IReadOnlyList<PercentBarItem> _whatIfBars = [];
    [ObservableProperty] private IReadOnlyList<PercentRun> _whatIfCheck = [];
    [ObservableProperty] private IReadOnlyList<PercentRun> _whatIfWarn = [];
    [ObservableProperty] private IReadOnlyList<PercentSay> _offSentences = [];
    [ObservableProperty] private IReadOnlyList<PercentSay> _liveSentences = [];
    [ObservableProperty] private IReadOnlyList<PercentRun> _swapHint = [];
    [ObservableProperty] private IReadOnlyList<PercentVariable> _variables = [];
    [ObservableProperty] private IReadOnlyList<PercentWorkingRow> _workingRows = [];

    public SchoolPercentsViewModel()
    {
        // Compare() and WhatIf() read their rows by position, so this order (n, A, B) must match
        // the indexes they use. The first argument is the index that Variables and hues read.
        _rows[PercentMode.Compare] = [Row(0, "n %", true), Row(0, "A"), Row(1, "B")];
        _rows[PercentMode.Share] = [Row(0), Row(1), Row(2)];
        // Positions 0, 1 and 2 are A, Δ1 and Δ2 for WhatIf().
        _rows[PercentMode.WhatIf] = [Row(0, "A"), Row(1, "Δ1 %", true), Row(2, "Δ2 %", true)];
        Benchmarks =
        [
            new([new("10 %", PercentRunKind.Percent), new(" of a value is the value ÷ "), new("10", PercentRunKind.Value)]),
            new([new("25 %", PercentRunKind.Percent), new(" of a value is the value ÷ "), new("4", PercentRunKind.Value)]),
            new([new("50 %", PercentRunKind.Percent), new(" of a value is the value ÷ "), new("2", PercentRunKind.Value)]),
        ];
        // Runs last, once all three row lists exist; it fills EntryRows and works out the first
        // tile.
        SelectMode(PercentMode.Compare);
    }

    /// <summary>The value rows of the current tile.</summary>
    public ObservableCollection<PercentValueVm> EntryRows { get; } = new();

    /// <summary>The steps revealed so far (training mode).</summary>
    public ObservableCollection<PercentSay> Steps { get; } = new();

    public IReadOnlyList<PercentBenchmark> Benchmarks { get; }

    public bool IsCompare => Mode == PercentMode.Compare;
    public bool IsShare => Mode == PercentMode.Share;
    public bool IsWhatIf => Mode == PercentMode.WhatIf;

    /// <summary>
    /// Every result body and the training body depend on this, so it must be raised whenever
    /// ShowEmpty or ShowErrorBody changes.
    /// </summary>
    public bool HasResult => !ShowEmpty && !ShowErrorBody;
    public bool ShowCompareBody => IsCompare && HasResult;
    public bool ShowShareBody => IsShare && HasResult;
    public bool ShowWhatIfBody => IsWhatIf && HasResult;
    public bool HasGrid => ShowShareBody && Grid is not null;
    public bool ShowTrainingBody => TrainingMode && HasResult;
    public bool HasLiveSentences => LiveSentences.Count > 0;
    /// <summary>
    /// Stays true until every step of _allSteps has been revealed.
    /// </summary>
    public bool ShowReveal => ShowTrainingBody && Steps.Count < _allSteps.Count;
    /// <summary>
    /// With 1 of 3 steps shown, this reads "Show step 2 of 3".
    /// </summary>
    public string RevealLabel => StringTranslate.Tr("Show step {0} of {1}", Steps.Count + 1, _allSteps.Count);

    public bool CanAddValue => IsShare && EntryRows.Count < MaxValues;
    /// <summary>
    /// The next letter follows the row count: with 3 rows the label offers value D.
    /// </summary>
    public string AddValueLabel => StringTranslate.Tr("Add value {0}", (char)('A' + EntryRows.Count));

    public string PanelTitle => Mode switch
    {
        PercentMode.Compare => StringTranslate.Tr("n % of A = B"),
        PercentMode.Share => StringTranslate.Tr("Share of total"),
        _ => StringTranslate.Tr("What if it changes?"),
    };

    public string PanelSrc => Mode switch
    {
        PercentMode.Compare => StringTranslate.Tr("Type two of n %, A and B; the third follows."),
        PercentMode.Share => StringTranslate.Tr("Each value's part of their total."),
        _ => StringTranslate.Tr("A value, a change and a second change (− for a reduction)."),
    };

    public string EntryCaption => Mode switch
    {
        PercentMode.Compare => StringTranslate.Tr("Leave the one you want empty."),
        PercentMode.Share => StringTranslate.Tr("Values of one whole, each 0 or more."),
        _ => StringTranslate.Tr("+20 raises by 20 %, −20 reduces by 20 %."),
    };

    /// <summary>
    /// Counts only rows whose text parses, so blank and faulty rows are left out.
    /// </summary>
    public string MetaLine => StringTranslate.Tr("{0} values", EntryRows.Count(r => r.HasValue));
    public string EmptyTitle => StringTranslate.Tr("Nothing to work out yet");
    public string EmptyPitch => Mode == PercentMode.Compare ? StringTranslate.Tr("Compare needs two of its three values.") : StringTranslate.Tr("Type a value in A to start.");
    public string EmptyHint => StringTranslate.Tr("Values are numbers such as 80, 12.5 or −5.");
    public string WorkingHeader => StringTranslate.Tr("SHOW WORKING");
    public string SvarFooter => StringTranslate.Tr("Arithmetic by Leibniz");

    [RelayCommand]
    private void SelectMode(PercentMode mode)
    {
        Mode = mode;
        // Unhooking before the clear keeps each row subscribed at most once, because reselecting a
        // tile hooks its rows again.
        foreach (var row in EntryRows) row.PropertyChanged -= OnRowChanged;
        EntryRows.Clear();
        foreach (var row in _rows[mode])
        {
            row.PropertyChanged += OnRowChanged;
            EntryRows.Add(row);
        }
        // Through OnFocusedRowChanged this also clears IsFocused on the row of the tile just left.
        FocusedRow = EntryRows[0];
        Recompute();
    }

    [RelayCommand]
    private void AddValue()
    {
        // The command can run even when the button is hidden, so the limit and the tile are
        // checked again here.
        if (!CanAddValue) return;
        // The new index equals the row count, so letters continue in order: after A, B and C comes
        // D.
        var row = Row(EntryRows.Count);
        _rows[Mode].Add(row);
        row.PropertyChanged += OnRowChanged;
        EntryRows.Add(row);
        FocusedRow = row;
        Recompute();
    }

    [RelayCommand]
    private void RevealNextStep()
    {
        // Steps.Count is the index of the next unrevealed step, so steps appear in order; once all
        // are shown this does nothing.
        if (Steps.Count < _allSteps.Count) Steps.Add(_allSteps[Steps.Count]);
        // Both properties read Steps.Count, and a change to the collection does not notify through
        // this object.
        OnPropertyChanged(nameof(ShowReveal));
        OnPropertyChanged(nameof(RevealLabel));
    }

    partial void OnFocusedRowChanged(PercentValueVm? oldValue, PercentValueVm? newValue)
    {
        if (oldValue is not null) oldValue.IsFocused = false;
        if (newValue is not null) newValue.IsFocused = true;
    }

    /// <summary>
    /// A change of training mode recomputes, so Steps goes back to the first step and
    /// ShowTrainingBody is raised.
    /// </summary>
    partial void OnTrainingModeChanged(bool value) => Recompute();

    private static PercentValueVm Row(int index, string? label = null, bool percent = false) => new(index, label, percent);

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Text counts. Recompute itself sets IsError, IsGhost and Share on the rows, and
        // reacting to those would start it again.
        if (e.PropertyName == nameof(PercentValueVm.Text)) Recompute();
    }

    /// <summary>Works the current tile out again from the typed values.</summary>
    private void Recompute()
    {
        foreach (var row in EntryRows)
        {
            // A row is faulty only when it has text that does not parse; a blank row is not.
            row.IsError = !string.IsNullOrWhiteSpace(row.Text) && !row.HasValue;
            row.IsGhost = false;
            // The solved mark and the share are cleared here; only the mode that computes them
            // sets them again.
            row.Share = string.Empty;
        }
        ShowEmpty = false;
        ShowErrorBody = false;
        ErrorMessage = string.Empty;
        OffSentences = [];
        LiveSentences = [];
        SwapHint = [];
        // Cleared here so that HasGrid is false outside a successful Share.
        Grid = null;
        var steps = Mode switch
        {
            PercentMode.Compare => Compare(),
            PercentMode.Share => Share(),
            _ => WhatIf(),
        };
        // A null result means too little input. Fail is never called on those paths, so the empty
        // state shows.
        if (steps is null) ShowEmpty = !ShowErrorBody;
        _allSteps = steps ?? [];
        Steps.Clear();
        if (_allSteps.Count > 0) Steps.Add(_allSteps[0]);
        // The mode methods fill the working rows and variables only on success. Otherwise the
        // variables fall back to the values that parse, as typed.
        if (steps is null || ShowErrorBody)
        {
            WorkingRows = [];
            Variables = EntryRows.Where(r => r.HasValue).Select(r => new PercentVariable(r.Label, r.Text.Trim(), r.Index)).ToList();
        }
        // Computed properties have no notification of their own, so any new one that the view
        // binds must be added to this list.
        foreach (var name in new[]
                 {
                     nameof(IsCompare), nameof(IsShare), nameof(IsWhatIf), nameof(HasResult), nameof(ShowCompareBody),
                     nameof(ShowShareBody), nameof(ShowWhatIfBody), nameof(HasGrid), nameof(ShowTrainingBody),
                     nameof(HasLiveSentences), nameof(ShowReveal), nameof(RevealLabel), nameof(CanAddValue),
                     nameof(AddValueLabel), nameof(PanelTitle), nameof(PanelSrc), nameof(EntryCaption), nameof(MetaLine),
                     nameof(EmptyPitch),
                 })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Callers return an empty list after this. Recompute then keeps ShowEmpty false while
    /// ShowErrorBody is true, so HasResult is false.
    /// </summary>
    private void Fail(string message, PercentSay? off = null)
    {
        ShowErrorBody = true;
        ErrorMessage = message;
        OffSentences = off is null ? [] : [off];
    }

    /// <summary>n % of A = B: the empty one of the three from the other two.</summary>
    private List<PercentSay>? Compare()
    {
        var (n, a, b) = (EntryRows[0], EntryRows[1], EntryRows[2]);
        // Needs two of the three. A row whose text does not parse counts as missing and is solved
        // like a blank one.
        if (EntryRows.Count(r => r.HasValue) < 2) return null;
        // The value of the missing row is overwritten in the branch that solves it.
        decimal pct = n.Value, whole = a.Value, part = b.Value;
        PercentSay say;
        // B is tried first, then n, then A. At most one of them can be missing once two have
        // values.
        if (!b.HasValue)
        {
            say = PercentSay.Of(pct, whole);
            part = say.Value;
            Solved(b, part);
        }
        else if (!n.HasValue)
        {
            // Ratio gives null here; the message names a zero A.
            if (PercentSay.Ratio(part, whole) is not { } ratio)
            {
                Fail(StringTranslate.Tr("A is 0: no value is a percent of 0."));
                return [];
            }
            say = ratio;
            pct = say.Value;
            Solved(n, pct);
        }
        else if (!a.HasValue)
        {
            // Whole gives null here; the message names n being 0 %.
            if (PercentSay.Whole(part, pct) is not { } w)
            {
                Fail(StringTranslate.Tr("n is 0 %: 0 % of any value is 0, so A cannot be found."));
                return [];
            }
            say = w;
            whole = say.Value;
            Solved(a, whole);
        }
        else
        {
            say = PercentSay.Of(pct, whole);
            part = say.Value;
        }

        // One percent of A: with A = 80, one = 0.8, and n = 20 then gives 20 × 0.8 = 16 in the
        // working rows.
        var one = whole / 100m;
        // A zero A reaches this line when B was the one solved, so the ratio shows a dash instead
        // of dividing by 0.
        CompareGroupRatio = Group(StringTranslate.Tr("B ÷ A = "), whole == 0 ? "—" : PercentSay.N(part / whole));
        CompareGroupDiff = Group(StringTranslate.Tr("B − A = "), PercentSay.N(part - whole));
        CompareGroupTotal = Group(StringTranslate.Tr("{0} % of {1} = ", PercentSay.N(pct), PercentSay.N(whole)), PercentSay.N(part));
        // The hint shows that n % of A equals A % of n; for example, 20 % of 80 and 80 % of 20 are
        // both 16.
        SwapHint = [new(PercentSay.N(pct) + " %", PercentRunKind.Percent), new(" of " + PercentSay.N(whole) + " = "),
            new(PercentSay.N(whole) + " %", PercentRunKind.Percent), new(" of " + PercentSay.N(pct))];
        Variables = [new("n", PercentSay.N(pct) + " %", 0), new("A", PercentSay.N(whole), 0), new("B", PercentSay.N(part), 1)];
        WorkingRows =
        [
            new(StringTranslate.Tr("1 % of A"), PercentSay.N(whole) + " ÷ 100 = " + PercentSay.N(one)),
            new(StringTranslate.Tr("n % of A"), PercentSay.N(pct) + " × " + PercentSay.N(one) + " = " + PercentSay.N(pct * one)),
            new(StringTranslate.Tr("B"), PercentSay.N(part)),
        ];
        // The Check row is added only when all three values were typed.
        if (n.HasValue && a.HasValue && b.HasValue)
            WorkingRows = [.. WorkingRows, new(StringTranslate.Tr("Check"), pct * one == part ? StringTranslate.Tr("B = n % of A") : StringTranslate.Tr("B ≠ n % of A"))];
        LiveSentences = [say];
        // Three steps: 1 % of A with its own wording, then n % of A, then the sentence that solved
        // the missing value.
        return
        [
            PercentSay.Of(1, whole) with { Text = StringTranslate.Tr("1 % of {0} is {0} ÷ 100 = {1}", PercentSay.N(whole), PercentSay.N(one)) },
            PercentSay.Of(pct, whole),
            say,
        ];
    }

    /// <summary>Each value's share of the total, as a strip, the 100-grid and one bar each.</summary>
    private List<PercentSay>? Share()
    {
        // Blank and faulty rows drop out, so list positions here need not match row indexes; hues
        // use r.Index.
        var values = EntryRows.Where(r => r.HasValue).ToList();
        if (values.Count == 0) return null;
        var total = values.Sum(r => r.Value);
        // A negative value, or a total of 0 or less, fails; for example, 5 and −5 sum to 0.
        if (total <= 0 || values.Any(r => r.Value < 0))
        {
            Fail(StringTranslate.Tr("The values must be 0 or more, with a total above 0."));
            return [];
        }
        // Past the check above the total is above 0, so Ratio is taken as non-null.
        var says = values.Select(r => PercentSay.Ratio(r.Value, total)!).ToList();
        // The row's share is rounded to one decimal: three equal values give 33.333…, shown as
        // 33.3.
        for (var i = 0; i < values.Count; i++) values[i].Share = PercentSay.N(Math.Round(says[i].Value, 1)) + " %";
        ShareSegments = values.Select((r, i) => new PercentSegment(r.Label, (double)says[i].Value, r.Index)).ToList();
        GridBars = says.Select(s => new PercentBarItem((double)s.Value, 8, 0, 100)).ToList();
        ShareSideSentences = says;
        // Squares turns the exact percents into whole cells that add up to 100 for the grid and
        // its legend.
        var squares = Squares(says.Select(s => s.Value).ToList());
        Grid = new PercentGrid(PercentSay.N(total),
            values.Select((r, i) => new PercentLegend(PercentConverters.HueBrush(r.Index), $"{r.Label} · {squares[i]} □")).ToList(),
            StringTranslate.Tr("Each square is 1 % of {0}, that is {1}.", PercentSay.N(total), PercentSay.N(total / 100m)),
            squares, values.Select(r => r.Label).ToList());
        ShareReadout =
        [
            new(StringTranslate.Tr("Total"), PercentSay.N(total), true),
            new(StringTranslate.Tr("Values"), values.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new(StringTranslate.Tr("Largest"), PercentSay.N(says.Max(s => s.Value)) + " %"),
        ];
        Variables = [.. values.Select((r, i) => new PercentVariable(r.Label, PercentSay.N(r.Value), r.Index)), new("Σ", PercentSay.N(total))];
        WorkingRows = [new(StringTranslate.Tr("Total"), string.Join(" + ", values.Select(r => PercentSay.N(r.Value))) + " = " + PercentSay.N(total)),
            .. values.Select((r, i) => new PercentWorkingRow(r.Label + " ÷ Σ × 100", PercentSay.N(says[i].Value) + " %"))];
        LiveSentences = says;
        return says;
    }

    /// <summary>A changed by Δ1 %, then by Δ2 %; the four bars are to one scale.</summary>
    private List<PercentSay>? WhatIf()
    {
        var (a, d1, d2) = (EntryRows[0], EntryRows[1], EntryRows[2]);
        // A and Δ1 are required; with no Δ2, the second value equals the first.
        if (!a.HasValue || !d1.HasValue) return null;
        var first = PercentSay.Change(a.Value, d1.Value);
        var second = d2.HasValue ? PercentSay.Change(first.Value, d2.Value) : first;
        var net = PercentSay.ChangeBetween(a.Value, second.Value);
        // Zero is included so the shared scale never tops out below 0, even when every value is
        // negative.
        var hi = (double)new[] { a.Value, first.Value, second.Value, 0m }.Max();
        WhatIfCells =
        [
            new(StringTranslate.Tr("Start"), PercentSay.N(a.Value)),
            new(StringTranslate.Tr("After {0} %", Signed(d1.Value)), PercentSay.N(first.Value)),
            new(d2.HasValue ? StringTranslate.Tr("After {0} %", Signed(d2.Value)) : StringTranslate.Tr("No second change"), PercentSay.N(second.Value), true),
            new(StringTranslate.Tr("Net change"), net is null ? "—" : Signed(net.Value) + " %"),
        ];
        WhatIfBars =
        [
            new((double)a.Value, 10, 0, hi), new((double)first.Value, 10, 0, hi),
            new((double)second.Value, 10, 0, hi), new((double)(second.Value - a.Value), 10, 0, hi),
        ];
        // Δ1 = +20 gives factor 1.2 and Δ2 = −20 gives 0.8, so from A = 100 the check reads 100 ×
        // 1.2 × 0.8 = 96.
        var factor1 = 1m + d1.Value / 100m;
        var factor2 = 1m + (d2.HasValue ? d2.Value : 0m) / 100m;
        WhatIfCheck = [new(PercentSay.N(a.Value), PercentRunKind.Value), new(" × " + PercentSay.N(factor1) + " × " + PercentSay.N(factor2) + " = "),
            new(PercentSay.N(second.Value), PercentRunKind.Value)];
        // Warns only when two nonzero changes cancel in sum: +20 then −20 from 100 ends at 96,
        // because the −20 applies to 120.
        WhatIfWarn = d2.HasValue && d1.Value + d2.Value == 0 && d1.Value != 0
            ? [new(Signed(d1.Value) + " %", PercentRunKind.Percent), new(" then "), new(Signed(d2.Value) + " %", PercentRunKind.Percent),
                new(StringTranslate.Tr(" does not come back to ") + PercentSay.N(a.Value) + StringTranslate.Tr(": the second change is a percent of ") + PercentSay.N(first.Value) + ".")]
            : [new(StringTranslate.Tr("Each change is a percent of the value before it."))];
        Variables = [new("A", PercentSay.N(a.Value), 0), new("A₁", PercentSay.N(first.Value), 1), new("A₂", PercentSay.N(second.Value), 2)];
        WorkingRows =
        [
            new(StringTranslate.Tr("A × (1 + Δ1 ÷ 100)"), PercentSay.N(a.Value) + " × " + PercentSay.N(factor1) + " = " + PercentSay.N(first.Value)),
            new(StringTranslate.Tr("A₁ × (1 + Δ2 ÷ 100)"), PercentSay.N(first.Value) + " × " + PercentSay.N(factor2) + " = " + PercentSay.N(second.Value)),
        ];
        // With no net sentence, only the two change sentences are shown and returned.
        LiveSentences = net is null ? [first, second] : [first, second, net];
        return [.. LiveSentences];
    }

    private void Solved(PercentValueVm row, decimal value)
    {
        row.IsGhost = true;
        // The ghost row shows the solved value after "= ", with " %" for the n field.
        row.Share = "= " + PercentSay.N(value) + (row.IsPercentField ? " %" : string.Empty);
    }

    private static PercentGroup Group(string what, string value) =>
        new(new[] { new PercentDigit(what, Ink), new PercentDigit(value, PercentConverters.HueBrush(0)) });

    /// <summary>
    /// Zero shows as "+0"; negatives use the minus sign, not a hyphen.
    /// </summary>
    private static string Signed(decimal v) => (v < 0 ? "−" : "+") + PercentSay.N(Math.Abs(v));

    /// <summary>Whole squares for percentages that sum to 100, by largest remainder.</summary>
    private static List<int> Squares(List<decimal> percents)
    {
        // Largest remainder: 33.3, 33.3 and 33.4 floor to 33 each, leaving 1. OrderByDescending is
        // stable, so among equal remainders the earliest index gets the extra square, here giving
        // 33, 33 and 34.
        var floor = percents.Select(p => (int)Math.Floor(p)).ToList();
        var left = 100 - floor.Sum();
        foreach (var i in Enumerable.Range(0, percents.Count).OrderByDescending(i => percents[i] - floor[i]).Take(Math.Max(0, left)))
            floor[i]++;
        return floor;
    }
}
