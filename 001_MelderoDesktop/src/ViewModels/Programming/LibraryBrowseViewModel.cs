/*
 * Drives the library browser over the ILibraryService reached through the host LibraryViewModel.
 * The filters (source, category hue, tag set and filter text) live here, and each change ends in
 * Reload. Reload rebuilds the source list and the category and tag chips from the chosen source,
 * then the filtered entries, and keeps the selection by id. Row commands open a record in the
 * host's editor, toggle one row's band (conflict, locked or note), save notes, duplicate, and
 * resolve name conflicts, and those that change the service call Reload afterwards. Export and
 * import get their files through the view's delegates and use the service's bundle methods;
 * reports and refusals go to the host's dialogs.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Library;
using Meldero.Desktop.Settings;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// The library browser: the records of the chosen source, narrowed by the filter text, a category
/// and tags, shown as rows, dense rows, cards or two panes. Rows open into the editor, locked ones
/// duplicate as editable, any one takes a private note; a name held by two sources is resolved here.
/// Import and export ask the view for their files through <see cref="ImportFileRequested"/> and
/// <see cref="ExportRequested"/>.
/// </summary>
public sealed partial class LibraryBrowseViewModel : ObservableObject
{
    private readonly LibraryViewModel _host;
    /// <summary>
    /// Case-insensitive, like the dedupe and ordering of the tag chips in Reload, so a chip's tag
    /// matches its entry here whatever its case.
    /// </summary>
    private readonly HashSet<string> _tagFilter = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null means all sources.
    /// </summary>
    private string? _sourceFilter;
    /// <summary>
    /// Holds a hue class, not a label; Reload looks up the hue's label for the service filter.
    /// </summary>
    private string? _categoryFilter;

    public LibraryBrowseViewModel(LibraryViewModel host)
    {
        _host = host;
    }

    /// <summary>
    /// Read through the host on every use rather than kept here.
    /// </summary>
    private ILibraryService Service => _host.Service;

    public ObservableCollection<LibraryBrowseEntryViewModel> Entries { get; } = new();
    public ObservableCollection<LibraryBrowseSourceOption> Sources { get; } = new();
    public ObservableCollection<LibraryCategoryOption> Categories { get; } = new();
    public ObservableCollection<LibraryTagOption> Tags { get; } = new();
    public ObservableCollection<LibraryConflictOptionViewModel> ConflictOptions { get; } = new();
    public PackageSearchViewModel Search { get; } = new();

    /// <summary>Asks the view for a pack file to import; null when the pick was cancelled.</summary>
    public Func<Task<string?>>? ImportFileRequested { get; set; }

    /// <summary>Shows the export dialog and asks for the file to write; null when cancelled.</summary>
    public Func<LibraryExportDialogViewModel, Task<string?>>? ExportRequested { get; set; }

    [ObservableProperty]
    private string _filterText = string.Empty;

    /// <summary>
    /// Every change of the text reloads the whole list.
    /// </summary>
    partial void OnFilterTextChanged(string value) => Reload();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRows), nameof(IsDense), nameof(IsCards), nameof(IsTwoPane))]
    private LibraryViewMode _viewMode = LibraryViewMode.Rows;

    public bool IsRows => ViewMode == LibraryViewMode.Rows;
    public bool IsDense => ViewMode == LibraryViewMode.Dense;
    public bool IsCards => ViewMode == LibraryViewMode.Cards;
    public bool IsTwoPane => ViewMode == LibraryViewMode.TwoPane;

    public bool IsEmpty => Entries.Count == 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(SelectedSourceText))]
    private LibraryBrowseEntryViewModel? _selectedEntry;

    /// <summary>
    /// Entries are recreated on each Reload, so comparing by reference marks only the current
    /// object for the selection.
    /// </summary>
    partial void OnSelectedEntryChanged(LibraryBrowseEntryViewModel? value)
    {
        foreach (var entry in Entries)
            entry.IsSelected = ReferenceEquals(entry, value);
    }

    public bool HasSelection => SelectedEntry is not null;

    /// <summary>The selected program's Church text, for the two-pane preview.</summary>
    public string SelectedSourceText => SelectedEntry is { } e && Service.GetSequenceFile(e.Id) is { } file
        ? _host.Render(file) : string.Empty;

    [ObservableProperty]
    private string _noteDraft = string.Empty;

    [ObservableProperty]
    private string _conflictHeader = string.Empty;

    public string LockedExplainer => "This program is protected: it is not changed in place. Duplicate it as an editable copy, or keep a private note beside it.";

    /// <summary>
    /// The mode string must be an exact LibraryViewMode name; Enum.Parse throws on anything else.
    /// </summary>
    [RelayCommand]
    private void SetViewMode(string mode) => ViewMode = Enum.Parse<LibraryViewMode>(mode);

    /// <summary>Reads the service again: sources with their counts, categories, tags and the filtered records.</summary>
    public void Reload()
    {
        // The id is kept because Reload replaces every entry object.
        var selected = SelectedEntry?.Id;
        var sources = Service.ListSources();
        Sources.Clear();
        // The "All sources" option has a null id and a null kind, which gives the aggregate glyph;
        // its count is the sum of all source counts.
        Sources.Add(new LibraryBrowseSourceOption(null, "All sources", null, true, sources.Sum(s => s.Count), false) { Selected = _sourceFilter is null });
        foreach (var s in sources)
            Sources.Add(new LibraryBrowseSourceOption(s.Id, s.DisplayName, s.Kind, s.Trusted, s.Count, s.Offline) { Selected = s.Id == _sourceFilter });

        // Chips are counted within the chosen source only, ignoring the text, category and tag
        // filters, so narrowing the list does not remove the chips.
        var inSource = Service.List(new LibraryFilter(SourceId: _sourceFilter));
        Categories.Clear();
        // Only hues with at least one record get a chip: a source with two finance records and no
        // geometry ones shows a single finance chip with count 2.
        foreach (var (label, hue) in LibraryCategoryHue.All)
            if (inSource.Count(i => LibraryCategoryHue.ClassFor(i.Category) == hue) is > 0 and var count)
                Categories.Add(new LibraryCategoryOption(hue, label, count) { IsSelected = hue == _categoryFilter });
        Tags.Clear();
        foreach (var tag in inSource.SelectMany(i => i.Tags).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
            Tags.Add(new LibraryTagOption(tag) { IsSelected = _tagFilter.Contains(tag) });

        // The service filters by category label, so the selected hue is mapped back to its label
        // here.
        var category = LibraryCategoryHue.All.FirstOrDefault(h => h.Hue == _categoryFilter).Label;
        // An empty tag set is passed as null.
        var items = Service.List(new LibraryFilter(FilterText, category, _tagFilter.Count > 0 ? _tagFilter.ToList() : null, _sourceFilter));
        Entries.Clear();
        foreach (var item in items)
            Entries.Add(new LibraryBrowseEntryViewModel(item));
        // The selection comes back when the same id is still listed; otherwise it clears.
        SelectedEntry = Entries.FirstOrDefault(e => e.Id == selected);
        // IsEmpty and SelectedSourceText are computed, so they are notified by hand.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(SelectedSourceText));
    }

    [RelayCommand]
    private void Select(string id) => SelectedEntry = Entries.FirstOrDefault(e => e.Id == id);

    [RelayCommand]
    private void SelectSource(string? id)
    {
        _sourceFilter = id;
        Reload();
    }

    [RelayCommand]
    private void SelectCategory(string? id)
    {
        // Picking the active category again clears the category filter.
        _categoryFilter = _categoryFilter == id ? null : id;
        Reload();
    }

    [RelayCommand]
    private void ToggleTag(string tag)
    {
        if (!_tagFilter.Remove(tag))
            _tagFilter.Add(tag);
        Reload();
    }

    public void GoToPackageByName(string name)
    {
        // An exact name, ignoring case, wins over the first name that contains the text; when
        // nothing matches, the selection stays as it was.
        if ((Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? Entries.FirstOrDefault(e => e.Name.Contains(name, StringComparison.OrdinalIgnoreCase))) is { } entry)
            SelectedEntry = entry;
    }

    /// <summary>Opens a row's band: the conflict chooser, the locked explainer, or closes it.</summary>
    [RelayCommand]
    private void ToggleRowExpander(string id)
    {
        if (Entry(id) is not { } entry)
            return;
        // An open band of any kind, the note band included, closes. A closed row opens the
        // conflict band when it has a conflict and the locked band otherwise.
        var kind = entry.Expander != LibraryExpanderKind.None ? LibraryExpanderKind.None
            : entry.HasConflict ? LibraryExpanderKind.Conflict : LibraryExpanderKind.Locked;
        Expand(entry, kind);
        if (kind != LibraryExpanderKind.Conflict)
            return;
        // Options list every record in every source whose name equals the row's name exactly
        // (case-sensitive), with the clicked record preselected.
        ConflictHeader = $"“{entry.Name}” is defined in more than one source. Pick the one that calls use.";
        ConflictOptions.Clear();
        foreach (var item in Service.List().Where(i => i.Name == entry.Name))
            ConflictOptions.Add(new LibraryConflictOptionViewModel(item) { IsSelected = item.Id == id });
    }

    /// <summary>
    /// Only one row has an open band at a time, and opening one also selects that row.
    /// </summary>
    private void Expand(LibraryBrowseEntryViewModel entry, LibraryExpanderKind kind)
    {
        foreach (var e in Entries)
            e.Expander = ReferenceEquals(e, entry) ? kind : LibraryExpanderKind.None;
        SelectedEntry = entry;
    }

    private LibraryBrowseEntryViewModel? Entry(string id) => Entries.FirstOrDefault(e => e.Id == id);

    [RelayCommand]
    private void Open(string id)
    {
        if (Service.GetSequenceFile(id) is { } file)
            _host.OpenInEditor(file);
    }

    [RelayCommand]
    private void OpenNoteEditor(string id)
    {
        if (Entry(id) is not { } entry)
            return;
        // The draft reloads from the entry's saved note each time the note band toggles, so
        // unsaved text is dropped.
        NoteDraft = entry.Notes ?? string.Empty;
        Expand(entry, entry.Expander == LibraryExpanderKind.Note ? LibraryExpanderKind.None : LibraryExpanderKind.Note);
    }

    [RelayCommand]
    private void SaveNote()
    {
        // Saves for the selected entry, which Expand set when the note band opened.
        if (SelectedEntry is not { } entry)
            return;
        Service.SetNotes(entry.Id, NoteDraft);
        Reload();
    }

    [RelayCommand]
    private async Task DuplicateAsEditable(string id)
    {
        await Service.DuplicateAsEditableAsync(id, CancellationToken.None);
        Reload();
    }

    [RelayCommand]
    private void SelectConflictOption(string id)
    {
        foreach (var option in ConflictOptions)
            option.IsSelected = option.Id == id;
    }

    /// <summary>The chosen definition becomes the library's own record under the name, so calls use it.</summary>
    [RelayCommand]
    private async Task ConflictUseMine()
    {
        // Saves only when the chosen option comes from a source other than the library's own; the
        // overwrite makes it the library's record under that name. Choosing the library's own
        // record saves nothing but still reloads.
        if (ConflictOptions.FirstOrDefault(o => o.IsSelected) is { SourceId: not LibraryService.DefaultSourceId } chosen
            && Service.GetSequenceFile(chosen.Id) is { } file)
            await Service.SaveToLibraryAsync(file, new SaveOptions { OverwriteNameCollision = true }, CancellationToken.None);
        Reload();
    }

    /// <summary>Both stay: the library's own record moves to a free name, or the chosen one is copied under one.</summary>
    [RelayCommand]
    private async Task ConflictKeepBoth()
    {
        // When the library's own record is among the options it is renamed; only without one is
        // the selected option duplicated.
        var mine = ConflictOptions.FirstOrDefault(o => o.SourceId == LibraryService.DefaultSourceId);
        if (mine is not null)
            await Service.RenameAsync(mine.Id, FreeName(mine.Name), CancellationToken.None);
        else if (ConflictOptions.FirstOrDefault(o => o.IsSelected) is { } chosen)
            await Service.DuplicateAsEditableAsync(chosen.Id, CancellationToken.None);
        Reload();
    }

    /// <summary>
    /// Appends the first number from 2 up that no listed name uses: with "Loan2" taken, "Loan"
    /// becomes "Loan3". The set compares case-sensitively.
    /// </summary>
    private string FreeName(string name)
    {
        var names = Service.List().Select(i => i.Name).ToHashSet();
        var n = 2;
        while (names.Contains(name + n))
            n++;
        return name + n;
    }

    [RelayCommand]
    private void OpenSources() => _host.IsSourceManagerOpen = true;

    [RelayCommand]
    private Task ExportRow(string id) => Export(id);

    /// <summary>Export: the dialog picks the programs and plain or executable; the pack goes to the chosen file.</summary>
    [RelayCommand]
    private async Task Export(string? id)
    {
        if (ExportRequested is null)
            return;
        // Rows come from the entries now listed, so filters limit what can be exported; a row's
        // own id is preselected, and the toolbar call (null id) preselects none.
        var dialog = new LibraryExportDialogViewModel(Entries.Select(e => new LibraryEntry(e.Id, e.Name, e.Description, e.Id == id)));
        if (await ExportRequested(dialog) is not { } path)
            return;
        // The selection is read after the dialog closes, so changes made in it count.
        var ids = dialog.Rows.Where(r => r.IsSelected).Select(r => r.Id).ToList();
        // The whole bundle is built in memory before it is written.
        await File.WriteAllBytesAsync(path, await Service.ExportBundleAsync(ids, dialog.Executable, CancellationToken.None));
    }

    [RelayCommand]
    private async Task Import()
    {
        if (ImportFileRequested is not null && await ImportFileRequested() is { } path)
            await ImportFileAsync(path);
    }

    /// <summary>
    /// Imports a pack into the local library and shows the report, or the refused notice for a file
    /// that is not a plain pack. An executable pack is inspected first and goes no further than its verdict.
    /// </summary>
    public async Task ImportFileAsync(string path)
    {
        var name = Path.GetFileName(path);
        await using (var stream = File.OpenRead(path))
        {
            // An executable pack is inspected first. If it is not trusted, the refused notice
            // shows and the method returns before importing or reloading.
            if (path.EndsWith(LibraryPack.ExecutableExtension, StringComparison.OrdinalIgnoreCase))
            {
                var info = await Service.InspectBundleAsync(stream, name, CancellationToken.None);
                if (!info.Trusted)
                {
                    _host.Dialogs.Show(new LibraryRefusedPackViewModel(name, info.Verdict));
                    return;
                }
                // Inspection read the stream, so it is rewound before the import reads it again.
                stream.Position = 0;
            }
            // Imports always go into the library's own source.
            var result = await Service.ImportBundleAsync(stream, LibraryService.DefaultSourceId, CancellationToken.None);
            if (result.Refused)
            {
                _host.Dialogs.Show(new LibraryRefusedPackViewModel(name, result.RefusedReason!));
                return;
            }
            // Each line's status becomes exactly one of the report row's three flags.
            var rows = result.Lines.Select(l => new LibraryImportReportRow(l.Name, l.Message,
                l.Status == LibraryImportStatus.Ok, l.Status == LibraryImportStatus.Skip, l.Status == LibraryImportStatus.Warn));
            // Gives a line such as "3 imported · 1 skipped · 0 need a look".
            var counts = $"{result.Lines.Count(l => l.Status == LibraryImportStatus.Ok)} imported · "
                + $"{result.Lines.Count(l => l.Status == LibraryImportStatus.Skip)} skipped · "
                + $"{result.Lines.Count(l => l.Status == LibraryImportStatus.Warn)} need a look";
            _host.Dialogs.Show(new LibraryImportReportViewModel("Imported " + name, counts, rows));
        }
        // Reached only after a report; both refusal paths return inside the using block and skip
        // the reload.
        Reload();
    }
}

/// <summary>One record in the browser (every layout binds the same members).</summary>
public sealed partial class LibraryBrowseEntryViewModel(LibraryListItem item) : ObservableObject
{
    public string Id => item.Id;
    public string Name => item.Name;
    public string? Description => item.Description;
    public bool HasDescription => !string.IsNullOrWhiteSpace(item.Description);
    public IReadOnlyList<string> Tags => item.Tags;
    public bool HasTags => item.Tags.Count > 0;
    public string? CategoryLabel => item.Category;
    private string? Hue => LibraryCategoryHue.ClassFor(item.Category);
    public bool HasCategory => Hue is not null;
    public bool IsFinance => Hue == "finance";
    public bool IsGeometry => Hue == "geometry";
    public bool IsStats => Hue == "stats";
    public bool IsConvert => Hue == "convert";
    public bool IsEng => Hue == "eng";
    /// <summary>
    /// "1.2" becomes "v1.2", "v1.2" stays as it is, and a null or empty version gives null.
    /// </summary>
    public string? Version => item.Version is { Length: > 0 } v ? (v.StartsWith('v') ? v : "v" + v) : null;
    public bool HasVersion => Version is not null;
    public string? Author => item.Author;
    public bool HasAuthor => !string.IsNullOrWhiteSpace(item.Author);
    /// <summary>
    /// The first letters of the first two words, upper-cased: "alpha beta gamma" gives "AB", and no
    /// author gives an empty string.
    /// </summary>
    public string AvatarInitials => string.Concat((item.Author ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
    /// <summary>
    /// The green channel is 0x60 plus (length × 23 mod 0x80), so it stays within 0x60–0xDF: an
    /// author of length 5 gives 0x60 + 115 = 211.
    /// </summary>
    public IBrush AvatarColor => new SolidColorBrush(Color.FromRgb(0x4A, (byte)(0x60 + (item.Author ?? "").Length * 23 % 0x80), 0xB0));
    public string SourceDisplayName => item.SourceName;
    /// <summary>
    /// True for records from any source other than the library's own.
    /// </summary>
    public bool HasSource => item.SourceId != LibraryService.DefaultSourceId;
    public bool IsLocked => item.Locked;
    public bool HasConflict => item.HasConflict;
    public string ConflictText => "Name conflict";
    /// <summary>
    /// Marked when any tag equals "ai", ignoring case.
    /// </summary>
    public bool IsAiAssisted => item.Tags.Contains("ai", StringComparer.OrdinalIgnoreCase);
    public string? Notes => item.Notes;
    /// <summary>
    /// Only conflicting or locked rows offer a band from the expander.
    /// </summary>
    public bool IsExpandable => HasConflict || IsLocked;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConflictExpanded), nameof(IsLockedExpanded), nameof(IsNoteExpanded))]
    private LibraryExpanderKind _expander;

    public bool IsConflictExpanded => Expander == LibraryExpanderKind.Conflict;
    public bool IsLockedExpanded => Expander == LibraryExpanderKind.Locked;
    public bool IsNoteExpanded => Expander == LibraryExpanderKind.Note;
}

/// <summary>A source in the browser's side list, with its count, lock (untrusted) or offline marker.</summary>
public sealed partial class LibraryBrowseSourceOption(string? id, string displayName, LibrarySourceKind? kind, bool trusted, int count, bool offline)
    : ObservableObject
{
    public string? Id => id;
    public string DisplayName => displayName;
    public int Count => count;
    public bool Offline => offline;
    /// <summary>
    /// The count shows only for trusted sources that are online; an untrusted source shows the lock
    /// instead.
    /// </summary>
    public bool ShowCount => trusted && !offline;
    public bool ShowLock => !trusted;
    public bool IsAggregateGlyph => kind is null;
    /// <summary>
    /// The glyph follows the source kind; a null kind is the "All sources" option.
    /// </summary>
    public bool IsHomeGlyph => kind is LibrarySourceKind.LocalDefault or LibrarySourceKind.LocalFolder;
    public bool IsGlobeGlyph => kind == LibrarySourceKind.WebShare;
    public bool IsNetworkGlyph => kind == LibrarySourceKind.NetworkFolder;

    [ObservableProperty]
    private bool _selected;
}

/// <summary>A category chip: its hue class, label and count.</summary>
public sealed partial class LibraryCategoryOption(string id, string label, int count) : ObservableObject
{
    public string Id => id;
    public string Label => label;
    public int Count => count;
    public bool IsFinance => id == "finance";
    public bool IsGeometry => id == "geometry";
    public bool IsStats => id == "stats";
    public bool IsConvert => id == "convert";
    public bool IsEng => id == "eng";

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>A tag chip; selected tags narrow the list.</summary>
public sealed partial class LibraryTagOption(string tag) : ObservableObject
{
    public string Tag => tag;

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>One of the definitions a conflicting name has.</summary>
public sealed partial class LibraryConflictOptionViewModel(LibraryListItem item) : ObservableObject
{
    public string Id => item.Id;
    public string Name => item.Name;
    public string SourceId => item.SourceId;
    /// <summary>
    /// For example "Shared · 1.0", or just the source name when there is no version.
    /// </summary>
    public string MetaLine => item.SourceName + (item.Version is { } v ? " · " + v : string.Empty);
    public string? Author => item.Author;
    public bool HasAuthor => !string.IsNullOrWhiteSpace(item.Author);
    /// <summary>
    /// Writable only when the source allows writing and the record is not locked.
    /// </summary>
    public bool IsWritable => item.Writable && !item.Locked;
    public string PillText => IsWritable ? "writable" : "read-only";

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>The browser's search: Enter in the filter box goes to the program of that name.</summary>
public sealed partial class PackageSearchViewModel : ObservableObject
{
    /// <summary>
    /// Raised with the trimmed name; a null or blank name raises nothing.
    /// </summary>
    public event Action<string>? GoToPackageRequested;

    [RelayCommand]
    private void GoTo(string? name)
    {
        if (!string.IsNullOrWhiteSpace(name))
            GoToPackageRequested?.Invoke(name.Trim());
    }
}
