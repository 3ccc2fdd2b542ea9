/*
 * Mirrors the session tape as an expanded list and a print-preview roll. It subscribes to the
 * tape's computed, removed and cleared events and answers each with Refresh. Refresh rebuilds
 * Lines in tape order, reusing row objects by entry id so edit state survives, then recomputes the
 * items, average and grand total, rebuilds the rolls and hands the total to the currency profile.
 * The search only marks rows; the record count, the rolls and the plain text read those marks. Row
 * actions write to the tape and the view follows, and Dispose removes the tape and currency
 * handlers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Build;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.Tape;
using Meldero.Engine.Leibniz;
using Meldero.Engine.Leibniz.Display;
using Meldero.Engine.Tape.Session;
using TapeEntry = Meldero.Engine.Tape.Session.TapeEntry;

namespace Meldero.Desktop.ViewModels.Tape;

/// <summary>
/// The expanded tape over the session's entries: one row per entry and a grand-total row, the
/// search, the stats footer, the print-preview roll and the currency conversion of the grand total.
/// </summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class ExpandedTapeViewModel : ObservableObject, IDisposable
{
    private readonly TapeViewModel _tape;
    private readonly DesktopTapeSession _session;
    private readonly NumberFormatConfig _format;
    private readonly ExpandedTapePrinter? _printer;
    private readonly TimeProvider _time;
    /// <summary>
    /// Rows keyed by entry id outlive each refresh, so IsEditing, EditText and the recomputed-value
    /// marks persist; Refresh drops ids whose entries are gone.
    /// </summary>
    private readonly Dictionary<TapeEntryId, ExpandedTapeRowViewModel> _rows = new();
    /// <summary>
    /// A single grand-total row is reused; with no entry id, the edit, note and delete actions do
    /// nothing to it.
    /// </summary>
    private readonly ExpandedTapeRowViewModel _grandRow = new(null) { Title = "Grand total".Tr(), IndexText = "GT", IsGrand = true, IsTotal = true };
    private bool _disposed;

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isSearchVisibleInHeader;
    /// <summary>
    /// IsExpandedTape only mirrors this flag, so a change to it also notifies IsExpandedTape.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsExpandedTape))] private bool _isPrintPreview;
    [ObservableProperty] private string _recordCountText = string.Empty;
    /// <summary>
    /// These defaults show until the constructor's first Refresh replaces them.
    /// </summary>
    [ObservableProperty] private string _itemsText = "0";
    [ObservableProperty] private string _averageValueText = "—";
    [ObservableProperty] private string _footerText = string.Empty;
    [ObservableProperty] private string _currencyChipText = string.Empty;
    [ObservableProperty] private string? _conversionHeaderText;
    [ObservableProperty] private string _printStatusText = string.Empty;

    public ExpandedTapeViewModel(
        TapeViewModel tape,
        DesktopTapeSession session,
        NumberFormatConfig format,
        ExpandedTapePrinter? printer = null,
        TapeCurrencyViewModel? currency = null,
        TimeProvider? time = null)
    {
        _tape = tape ?? throw new ArgumentNullException(nameof(tape));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _format = format ?? throw new ArgumentNullException(nameof(format));
        _printer = printer;
        _time = time ?? TimeProvider.System;
        Currency = currency;

        // These handlers stay attached until Dispose, which removes the same ones.
        _session.Tape.TapeEntryComputed += OnTapeChanged;
        _session.Tape.TapeEntryRemoved += OnTapeChanged;
        _session.Tape.TapeCleared += OnTapeCleared;
        if (Currency is not null)
            Currency.PropertyChanged += OnCurrencyChanged;
        // Refresh runs first, so the currency profile has the grand total before the chip and the
        // rate fetch read it.
        Refresh();
        UpdateCurrencyChip();
        if (Currency is not null)
            _ = RefreshCurrencyAsync();
    }

    /// <summary>The currency profile of the conversion; null when the program has none.</summary>
    public TapeCurrencyViewModel? Currency { get; }

    /// <summary>The rows: one per tape entry, then the grand total.</summary>
    public ObservableCollection<ExpandedTapeRowViewModel> Lines { get; } = new();

    /// <summary>The print-preview paper: the lines the search shows, then the grand total.</summary>
    public ObservableCollection<TapeRollLineViewModel> VisibleRolls { get; } = new();

    public IReadOnlyList<TapeConversionRowViewModel> ConversionLines =>
        Currency?.Targets ?? (IReadOnlyList<TapeConversionRowViewModel>)Array.Empty<TapeConversionRowViewModel>();

    /// <summary>The print preview shows the paper roll and the key footer.</summary>
    public bool IsExpandedTape => IsPrintPreview;

    public bool ShowCurrencyConversion => Currency is not null;

    public decimal GrandTotalValue { get; private set; }

    public int ItemsCount { get; private set; }

    /// <summary>
    /// Recomputed on each read; Refresh raises its change so the date and time update whenever the
    /// tape changes.
    /// </summary>
    public string TodayText => _time.GetLocalNow().ToString("ddd d MMM yyyy · HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Raised after the items or the grand total changed.</summary>
    public event EventHandler? StatsChanged;

    /// <summary>A row's value is to go into the calculator.</summary>
    public event EventHandler<decimal>? RecallRequested;

    /// <summary>The profile manager is asked for from the currency popover.</summary>
    public event EventHandler? ManageProfilesRequested;

    /// <summary>
    /// Computed and removed entries both lead to a full Refresh, not a change to a single row.
    /// </summary>
    private void OnTapeChanged(object? sender, TapeEntry e) => Refresh();

    private void OnTapeCleared(object? sender, EventArgs e) => Refresh();

    partial void OnSearchTextChanged(string value)
    {
        // Only re-marks the existing rows; the tape is not read again, and the totals stay those
        // of all entries.
        foreach (var row in _rows.Values)
            row.MatchesSearch = Matches(row);
        RebuildRolls();
        UpdateRecordCount();
    }

    [RelayCommand]
    private void ToggleSearch()
    {
        IsSearchVisibleInHeader = !IsSearchVisibleInHeader;
        // Hiding the search box also ends the filter.
        if (!IsSearchVisibleInHeader)
            SearchText = string.Empty;
    }

    [RelayCommand]
    private async Task PrintTape()
    {
        if (_printer is null)
        {
            PrintStatusText = "No printer".Tr();
            return;
        }
        // ConfigureAwait(true) returns to the captured context before PrintStatusText is set.
        PrintStatusText = await _printer.PrintAsync(this).ConfigureAwait(true) ? "Sent to printer".Tr() : "Printing failed".Tr();
    }

    [RelayCommand]
    private async Task SelectProfile(string? id)
    {
        // When the profile does not change, no rate fetch runs.
        if (Currency is null || !Currency.SelectProfile(id))
            return;
        await RefreshCurrencyAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private void ManageProfiles() => ManageProfilesRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Asks the rates of the current targets again and converts the grand total.</summary>
    public async Task RefreshCurrencyAsync()
    {
        if (Currency is null)
            return;
        // The total is set before the rates are fetched, so the conversion uses the current grand
        // total.
        Currency.SetGrandTotal(GrandTotalValue);
        await Currency.RefreshRatesAsync().ConfigureAwait(true);
        ConversionHeaderText = Currency.ConvertedHeaderText;
        // Raised by hand so bindings read Currency.Targets again after the fetch.
        OnPropertyChanged(nameof(ConversionLines));
        RebuildRolls();
    }

    private void OnCurrencyChanged(object? sender, PropertyChangedEventArgs e) => UpdateCurrencyChip();

    private void UpdateCurrencyChip()
    {
        if (Currency is null)
            return;
        // For example, "Travel · EUR/USD"; without a pair label the trimmed base symbol takes its
        // place.
        CurrencyChipText = Currency.ActiveProfileName + " · " + (Currency.CurrencyPairLabel ?? Currency.BaseSymbol.Trim());
        ConversionHeaderText = Currency.ConvertedHeaderText;
        OnPropertyChanged(nameof(ConversionLines));
    }

    /// <summary>Reads the entries again: rows keep their edit marks, totals and rolls recompute.</summary>
    private void Refresh()
    {
        var entries = _session.Tape.Entries;
        // The row cache is pruned first; ToList copies the keys so removing entries does not
        // disturb the enumeration.
        var live = new HashSet<TapeEntryId>(entries.Select(e => e.Id));
        foreach (var gone in _rows.Keys.Where(id => !live.Contains(id)).ToList())
            _rows.Remove(gone);

        // Only decimal and big-integer values count. With entries 10, −4 and a text line, the
        // total is 6, the item count 2 and the average 3; the text row still gets a line.
        decimal total = 0m;
        int items = 0;
        // Lines is refilled from scratch in tape order on each refresh.
        Lines.Clear();
        foreach (var entry in entries)
        {
            if (!_rows.TryGetValue(entry.Id, out var row))
                _rows[entry.Id] = row = new ExpandedTapeRowViewModel(entry.Id);
            Fill(row, entry);
            row.MatchesSearch = Matches(row);
            Lines.Add(row);
            if (row.NumericValue is { } v)
            {
                total += v;
                items++;
            }
        }

        GrandTotalValue = total;
        ItemsCount = items;
        ItemsText = items.ToString(CultureInfo.InvariantCulture);
        // With no numeric items the average shows "—", which also avoids dividing by zero.
        AverageValueText = items > 0 ? Format(total / items) : "—";
        FooterText = Format(total);
        _grandRow.ValueText = FooterText;
        _grandRow.IsNegative = total < 0;
        // The grand row is appended only when some row is numeric; otherwise it is left out
        // although its text was updated.
        if (items > 0)
            Lines.Add(_grandRow);
        // These are plain properties, so their changes are raised by hand.
        OnPropertyChanged(nameof(GrandTotalValue));
        OnPropertyChanged(nameof(ItemsCount));
        OnPropertyChanged(nameof(TodayText));
        UpdateRecordCount();
        RebuildRolls();
        if (Currency is not null)
        {
            // Only passes the total on; no rates are fetched here.
            Currency.SetGrandTotal(total);
            ConversionHeaderText = Currency.ConvertedHeaderText;
        }
        // Raised on every refresh, even when the numbers did not change.
        StatsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Fill(ExpandedTapeRowViewModel row, TapeEntry entry)
    {
        // Two digits at least: 3 shows as "03", 123 as "123".
        row.IndexText = entry.LineNumber.ToString("00", CultureInfo.InvariantCulture);
        // A default timestamp leaves the time column empty.
        row.TimeText = entry.CreatedAt == default ? string.Empty : entry.CreatedAt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        row.SourceText = entry.SourceText ?? string.Empty;
        row.NumericValue = entry.Value is { Kind: ValueKind.Decimal or ValueKind.BigInteger } value
            ? value.Kind == ValueKind.Decimal ? value.AsDecimal : (decimal)value.AsBigInteger
            : null;
        row.IsDiamondChip = entry.Kind == EntryKind.Result;
        row.OpGlyph = entry.Kind switch
        {
            EntryKind.Input => "=",
            EntryKind.Error => "!",
            EntryKind.Annotation => "¶",
            _ => string.Empty,
        };
        // Result rows show their source text, or "Value" when it is empty; other kinds show the
        // source with the operator glyphs.
        row.Title = entry.Kind switch
        {
            EntryKind.Result => string.IsNullOrEmpty(entry.SourceText) ? "Value".Tr() : entry.SourceText,
            _ => Pretty(entry.SourceText ?? string.Empty),
        };
        // Numeric rows show the formatted number, errors show "Error", and anything else shows the
        // entry's display string.
        row.ValueText = row.NumericValue is { } n
            ? Format(n)
            : entry.Kind == EntryKind.Error ? "Error".Tr() : entry.DisplayString ?? string.Empty;
        // A null value compared with 0 gives false, so non-numeric rows are never marked negative.
        row.IsNegative = row.NumericValue < 0;
        row.Inner.NoteText = entry.UserNote?.Text ?? string.Empty;
        // Tags are joined with ", " for the editor; SaveNote splits on both commas and spaces, so
        // this text goes back unchanged.
        row.Inner.NoteTags = entry.UserNote is { Tags.Count: > 0 } note ? string.Join(", ", note.Tags) : string.Empty;
        var detail = new List<string>();
        if (entry.Kind == EntryKind.Error && !string.IsNullOrEmpty(entry.DisplayString))
            detail.Add(entry.DisplayString);
        if (!string.IsNullOrEmpty(entry.UserNote?.Text))
            detail.Add(entry.UserNote.Text);
        if (entry.UserNote is { Tags.Count: > 0 })
            detail.Add(string.Join(" ", entry.UserNote.Tags.Select(t => "#" + t)));
        // Joins the error text, the note and the #-prefixed tags with " · ", leaving out the empty
        // parts; search also matches against this text.
        row.DetailText = string.Join(" · ", detail);
    }

    /// <summary>The calculator's operators as the keys show them.</summary>
    private static string Pretty(string source) =>
        source.Replace("*", "×").Replace("/", "÷").Replace("-", "−");

    private static string Linear(string shown) =>
        shown.Replace("×", "*").Replace("÷", "/").Replace("−", "-");

    private string Format(decimal value) => NumberFormatter.Format(value, _format);

    private bool Matches(ExpandedTapeRowViewModel row)
    {
        // A blank search matches every row, and the grand row always matches.
        if (string.IsNullOrWhiteSpace(SearchText) || row.IsGrand)
            return true;
        // The query is trimmed and matched case-insensitively as a substring of the title, the
        // value text or the detail.
        var q = SearchText.Trim();
        return row.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
            || row.ValueText.Contains(q, StringComparison.OrdinalIgnoreCase)
            || row.DetailText.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateRecordCount()
    {
        // Counts entry rows only, since the grand row is not in the cache, giving for example "3
        // of 5" while a search hides two rows.
        var total = _rows.Count;
        var shown = _rows.Values.Count(r => r.MatchesSearch);
        RecordCountText = shown == total ? "{0} entries".Tr(total) : "{0} of {1}".Tr(shown, total);
    }

    private void RebuildRolls()
    {
        VisibleRolls.Clear();
        // The roll takes the rows that match the search, but its grand line carries the total of
        // all entries, not of the filtered ones.
        foreach (var row in Lines.Where(r => !r.IsGrand && r.MatchesSearch))
            VisibleRolls.Add(new TapeRollLineViewModel(row.Title, row.ValueText, row.DetailText, false, row.IsNegative));
        if (ItemsCount > 0)
            VisibleRolls.Add(new TapeRollLineViewModel("GT", FooterText, string.Empty, true, GrandTotalValue < 0));
    }

    // ----- row actions -----

    /// <summary>A tapped row's number goes into the calculator.</summary>
    public void Recall(ExpandedTapeRowViewModel row)
    {
        // Rows without a number send nothing to the calculator.
        if (row.NumericValue is { } value)
            RecallRequested?.Invoke(this, value);
    }

    public void BeginEdit(ExpandedTapeRowViewModel row)
    {
        // The grand row cannot be edited.
        if (row.EntryId is null)
            return;
        // Only one row edits at a time; other open edits are cancelled without committing.
        foreach (var other in _rows.Values.Where(r => r.IsEditing && r != row))
            CancelEdit(other);
        row.ShowsRecomputedValue = false;
        // Editing starts from the source text with glyphs, or from the invariant number when the
        // row has no source.
        row.EditText = row.SourceText.Length > 0 ? Pretty(row.SourceText) : row.NumericValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        row.IsEditing = true;
    }

    public void CancelEdit(ExpandedTapeRowViewModel row) => row.IsEditing = false;

    /// <summary>
    /// The row's line becomes the edited text; the tape recomputes the lines that use it and the
    /// totals, and the row shows its old value beside the new one.
    /// </summary>
    public void CommitEdit(ExpandedTapeRowViewModel row)
    {
        // The edit closes even when nothing is committed.
        row.IsEditing = false;
        // The text is trimmed and its glyphs turned back to linear syntax; empty or unchanged text
        // ends here.
        var text = Linear(row.EditText.Trim());
        if (row.EntryId is not { } id || text.Length == 0 || text == row.SourceText)
            return;
        // The old value and source are captured before the tape changes, since Refresh refills
        // this same row object.
        var oldValue = row.ValueText;
        var oldSource = Pretty(row.SourceText);
        _session.Tape.EditEntry(id, text);
        Refresh();
        // The row keeps its object across Refresh because rows are cached by id, so these marks
        // land on the visible row.
        row.OldValueText = oldValue;
        // The note cites the old source, or the old value when the row had no source.
        row.EditNoteText = "Was {0} · later lines and totals recomputed".Tr(oldSource.Length > 0 ? oldSource : oldValue);
        row.ShowsRecomputedValue = true;
    }

    public void SaveNote(ExpandedTapeRowViewModel row)
    {
        if (row.EntryId is not { } id)
            return;
        // For example, "a, #b c" becomes the tags a, b and c; empty pieces and bare "#" marks are
        // dropped.
        var tags = row.Inner.NoteTags
            .Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.TrimStart('#'))
            .Where(t => t.Length > 0)
            .ToList();
        _session.Tape.AnnotateEntry(id, row.Inner.NoteText.Trim(), tags);
        // Refresh rebuilds the row's note fields and detail text from the annotated entry.
        Refresh();
    }

    public void DeleteRow(ExpandedTapeRowViewModel row)
    {
        // No Refresh happens here; the row leaves Lines only when a subscribed tape event runs
        // Refresh.
        if (row.EntryId is { } id)
            _session.Tape.RemoveEntry(id);
    }

    /// <summary>One row as a text line: the line, its value and its note.</summary>
    public static string RowText(ExpandedTapeRowViewModel row) =>
        row.Title + " = " + row.ValueText + (row.DetailText.Length > 0 ? "  (" + row.DetailText + ")" : string.Empty);

    /// <summary>The tape as plain text, as Copy and Save write it: the lines the search shows, the stats and the conversion.</summary>
    public string ToPlainText()
    {
        var text = new StringBuilder();
        text.AppendLine("Meldero tape · " + TodayText);
        // Only the rows that match the search are listed, while the items, average and total below
        // cover all entries.
        foreach (var row in Lines.Where(r => !r.IsGrand && r.MatchesSearch))
            text.AppendLine(row.IndexText + "  " + RowText(row));
        text.AppendLine("Items".Tr() + ": " + ItemsText);
        text.AppendLine("Average".Tr() + ": " + AverageValueText);
        text.AppendLine("Grand total".Tr() + ": " + FooterText);
        // The conversion block is written only when the profile has a header text, and stale rates
        // are marked.
        if (Currency is not null && Currency.ConvertedHeaderText is { } header)
        {
            text.AppendLine(header);
            foreach (var target in Currency.Targets)
                text.AppendLine(target.CurrencyCode + " " + target.RateText + " " + target.ConvertedText + (target.IsStale ? " (stale)" : string.Empty));
        }
        return text.ToString();
    }

    public void Dispose()
    {
        // Safe to call twice: the second call returns before touching the subscriptions.
        if (_disposed)
            return;
        _disposed = true;
        _session.Tape.TapeEntryComputed -= OnTapeChanged;
        _session.Tape.TapeEntryRemoved -= OnTapeChanged;
        _session.Tape.TapeCleared -= OnTapeCleared;
        if (Currency is not null)
            Currency.PropertyChanged -= OnCurrencyChanged;
    }
}

/// <summary>The note and tags of one row, as its note popover edits them.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class TapeRowNoteViewModel : ObservableObject
{
    [ObservableProperty] private string _noteText = string.Empty;
    /// <summary>
    /// Holds the tags as typed; SaveNote splits them into a list.
    /// </summary>
    [ObservableProperty] private string _noteTags = string.Empty;
}

/// <summary>One row of the expanded tape: an entry of the session, or the grand total (no entry).</summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class ExpandedTapeRowViewModel : ObservableObject
{
    [ObservableProperty] private string _indexText = string.Empty;
    [ObservableProperty] private string _timeText = string.Empty;
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _detailText = string.Empty;
    [ObservableProperty] private string _opGlyph = string.Empty;
    [ObservableProperty] private bool _isDiamondChip;
    [ObservableProperty] private string _valueText = string.Empty;
    [ObservableProperty] private bool _isNegative;
    [ObservableProperty] private bool _isGrand;
    [ObservableProperty] private bool _isTotal;
    /// <summary>
    /// True by default, so a new row shows until Refresh applies the search.
    /// </summary>
    [ObservableProperty] private bool _matchesSearch = true;
    /// <summary>
    /// Both flags feed ShowsPlainValue and ShowsAccentBar, so changing either also notifies those
    /// two.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowsPlainValue), nameof(ShowsAccentBar))] private bool _isEditing;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowsPlainValue), nameof(ShowsAccentBar))] private bool _showsRecomputedValue;
    [ObservableProperty] private string _editText = string.Empty;
    [ObservableProperty] private string _oldValueText = string.Empty;
    [ObservableProperty] private string _editNoteText = string.Empty;

    public ExpandedTapeRowViewModel(TapeEntryId? entryId)
    {
        EntryId = entryId;
    }

    /// <summary>The session entry; null for the grand-total row.</summary>
    public TapeEntryId? EntryId { get; }

    /// <summary>The entry's line in linear syntax.</summary>
    public string SourceText { get; set; } = string.Empty;

    /// <summary>The entry's number; null for text, errors and values of other kinds.</summary>
    public decimal? NumericValue { get; set; }

    public TapeRowNoteViewModel Inner { get; } = new();

    /// <summary>
    /// The plain value shows only while the row is neither being edited nor showing a recomputed
    /// value; the accent bar shows in exactly the opposite case.
    /// </summary>
    public bool ShowsPlainValue => !IsEditing && !ShowsRecomputedValue;

    public bool ShowsAccentBar => IsEditing || ShowsRecomputedValue;
}

/// <summary>One line of the print-preview paper roll.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed record TapeRollLineViewModel(string Label, string ValueText, string NoteText, bool IsTotal, bool IsNegative)
{
    /// <summary>
    /// A roll line shows a note only when its note text is non-empty.
    /// </summary>
    public bool HasNote => NoteText.Length > 0;
}
