/*
 * Manages the library's sources through the host's ILibraryService: rows are rebuilt from
 * Service.ListSources on each Reload, and each change (adding, trusting, cadence, refresh,
 * removal) calls the service and then reloads. Adding a folder or reviewing an existing source
 * opens a LibraryTrustDialogViewModel in the host's dialog host with an OnTrusted callback
 * attached; that callback runs only when the user presses Trust, and it marks the source trusted,
 * stores the cadence the dialog ended on and refreshes the source. A web share reaches the service
 * only inside OnTrusted, so denying its dialog adds nothing. Rows are read-only snapshots, so a
 * change shows only after a reload.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meldero.Desktop.Library;
using Meldero.Desktop.Settings;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>A folder the user picked: its absolute path and display name.</summary>
public sealed record FolderPick(string Path, string? Name);

/// <summary>
/// The library's sources: add a folder or a web share, review and trust one (with its refresh
/// cadence), refresh it now, change its cadence or remove it. A source counts in the library only
/// once it is trusted.
/// </summary>
public sealed partial class LibrarySourceManagerViewModel(LibraryViewModel host) : ObservableObject
{
    /// <summary>
    /// Read through the host on each use, so the manager works on the same service instance as the
    /// rest of the library surface.
    /// </summary>
    private ILibraryService Service => host.Service;

    public ObservableCollection<LibrarySourceRowViewModel> Sources { get; } = new();

    /// <summary>Set by the view: the host's folder picker.</summary>
    public Func<Task<FolderPick?>>? FolderPickRequested { get; set; }

    /// <summary>
    /// The address typed for a new web share; each change re-evaluates whether AddWebShare can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddWebShareCommand))]
    private string _webShareUrl = string.Empty;

    /// <summary>
    /// Rebuilds every row from scratch, since rows hold no state of their own; only the manager's
    /// list is refreshed here, while host.Reload refreshes the browser as well.
    /// </summary>
    public void Reload()
    {
        Sources.Clear();
        foreach (var source in Service.ListSources())
            Sources.Add(new LibrarySourceRowViewModel(source));
    }

    /// <summary>
    /// Closing goes through the host, which also reloads the browser as the manager hides.
    /// </summary>
    [RelayCommand]
    private void Close() => host.CloseSourceManagerCommand.Execute(null);

    [RelayCommand]
    private async Task AddFolder()
    {
        // Nothing happens when the view set no picker or the pick came back null, as on a
        // cancelled pick.
        if (FolderPickRequested is null || await FolderPickRequested() is not { } pick)
            return;
        await AddFolderAsync(pick);
    }

    /// <summary>
    /// Adds the folder, reloads both host views, then opens the trust dialog for it; without a
    /// picked name the last path segment is used, so a path ending in finance is named finance.
    /// </summary>
    public async Task<LibraryTrustDialogViewModel> AddFolderAsync(FolderPick pick)
    {
        var source = await Service.AddFolderSourceAsync(pick.Path, pick.Name ?? Path.GetFileName(pick.Path), LibrarySourceKind.LocalFolder, CancellationToken.None);
        host.Reload();
        // The new source is looked up again by id through ListSources; the null-forgiving operator
        // relies on the service listing it right after adding.
        return OpenTrust(source.Id)!;
    }

    /// <summary>
    /// Only absolute addresses with the http or https scheme pass, after trimming; a relative path
    /// or an ftp address is refused.
    /// </summary>
    private bool CanAddWebShare() => Uri.TryCreate(WebShareUrl.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";

    /// <summary>A web share is added only when the trust dialog is answered with Trust.</summary>
    [RelayCommand(CanExecute = nameof(CanAddWebShare))]
    private void AddWebShare() => OpenWebShareTrust();

    public LibraryTrustDialogViewModel OpenWebShareTrust()
    {
        var url = WebShareUrl.Trim();
        // The dialog opens with every-session cadence and zero days; nothing is stored until
        // Trust.
        var dialog = host.Dialogs.Show(new LibraryTrustDialogViewModel(url, LibraryCadence.EverySession, 0));
        dialog.OnTrusted = async () =>
        {
            // The url used here is the trimmed text captured when the dialog opened, so later
            // edits to WebShareUrl don't change what is added; the share is named after the
            // address's host.
            var source = await Service.AddWebShareAsync(url, new Uri(url).Host, dialog.Cadence, dialog.CadenceDays, CancellationToken.None);
            Service.SetSourceTrusted(source.Id, true);
            WebShareUrl = string.Empty;
            await Refresh(source.Id);
        };
        return dialog;
    }

    [RelayCommand]
    private void ReviewAndTrust(string id) => OpenTrust(id);

    /// <summary>
    /// Returns null when no listed source has that id; the dialog starts from the source's stored
    /// cadence and days.
    /// </summary>
    public LibraryTrustDialogViewModel? OpenTrust(string id)
    {
        if (Service.ListSources().FirstOrDefault(s => s.Id == id) is not { } source)
            return null;
        var dialog = host.Dialogs.Show(new LibraryTrustDialogViewModel(source.PathOrUrl, source.Cadence, source.CadenceDays));
        dialog.OnTrusted = async () =>
        {
            // On Trust, trusting, writing the cadence (even when unchanged) and refreshing happen
            // in this order, all on the id captured when the dialog opened.
            Service.SetSourceTrusted(id, true);
            Service.SetSourceCadence(id, dialog.Cadence, dialog.CadenceDays);
            await Refresh(id);
        };
        return dialog;
    }

    [RelayCommand]
    private Task RefreshSource(string id) => Refresh(id);

    /// <summary>
    /// Waits for the service's refresh, then reloads both the browser and the manager so counts and
    /// check times show.
    /// </summary>
    private async Task Refresh(string id)
    {
        await Service.RefreshSourceAsync(id, CancellationToken.None);
        host.Reload();
    }

    [RelayCommand]
    private void SetCadenceEverySession(string id) => SetCadence(id, LibraryCadence.EverySession, 0);

    [RelayCommand]
    private void SetCadenceEvery7Days(string id) => SetCadence(id, LibraryCadence.EveryNDays, 7);

    [RelayCommand]
    private void SetCadenceManual(string id) => SetCadence(id, LibraryCadence.Manual, 0);

    /// <summary>
    /// After a cadence change only the manager's list is reloaded; the browser is left as it is.
    /// </summary>
    private void SetCadence(string id, LibraryCadence cadence, int days)
    {
        Service.SetSourceCadence(id, cadence, days);
        Reload();
    }

    [RelayCommand]
    private void RemoveSource(string id)
    {
        // Removal reloads both the browser and the manager through the host.
        Service.RemoveSource(id);
        host.Reload();
    }
}

/// <summary>One source row: its two axes (writable or read-only; trusted or not), path, freshness and cadence.</summary>
public sealed class LibrarySourceRowViewModel(LibrarySourceView source)
{
    public string Id => source.Id;
    public string DisplayName => source.DisplayName;
    public string PathOrUrl => source.PathOrUrl;
    /// <summary>
    /// Any kind other than the three named, LocalFolder included, shows as Folder.
    /// </summary>
    public string KindLabel => source.Kind switch
    {
        LibrarySourceKind.LocalDefault => "This computer",
        LibrarySourceKind.WebShare => "Web share",
        LibrarySourceKind.NetworkFolder => "Network folder",
        _ => "Folder",
    };
    public bool IsWeb => source.Kind == LibrarySourceKind.WebShare;
    public bool IsHomeGlyph => source.Kind == LibrarySourceKind.LocalDefault;
    public bool IsFolderGlyph => source.Kind == LibrarySourceKind.LocalFolder;
    public bool IsNetworkGlyph => source.Kind == LibrarySourceKind.NetworkFolder;
    public bool IsGlobeGlyph => IsWeb;
    public bool Writable => source.Writable;
    public bool ReadOnly => !source.Writable;
    public bool Trusted => source.Trusted;
    public bool Untrusted => !source.Trusted;
    public int Count => source.Count;
    public bool IsStale => source.Offline;
    /// <summary>
    /// Offline takes precedence over a check time; otherwise LastChecked is parsed as a round-trip
    /// date string keeping its kind, converted to local time and shown in the short general format
    /// after the program count.
    /// </summary>
    public string LastCheckedText => source.Offline ? "offline" : source.LastChecked is { } at
        ? $"{source.Count} programs · checked {DateTime.Parse(at, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime():g}"
        : "not checked yet";
    /// <summary>
    /// Any cadence besides the two named shows as manual only; EveryNDays uses the stored day
    /// count, so 7 gives every 7 days.
    /// </summary>
    public string CadenceText => source.Cadence switch
    {
        LibraryCadence.EverySession => "every session",
        LibraryCadence.EveryNDays => $"every {source.CadenceDays} days",
        _ => "manual only",
    };
    /// <summary>
    /// The default source can't be removed, and since removal is all its more menu offers, that
    /// menu hides too.
    /// </summary>
    public bool CanRemove => source.Id != LibraryService.DefaultSourceId;
    /// <summary>
    /// Review shows only on untrusted rows and Refresh now only on trusted ones, so each row shows
    /// exactly one of the two.
    /// </summary>
    public bool ShowReviewAndTrust => Untrusted;
    public bool ShowRefreshNow => Trusted;
    public bool ShowMoreMenu => CanRemove;
}

/// <summary>
/// Trust a source: its address (https marked), what trusting allows, and how often it is checked.
/// Trust closes the dialog and runs <see cref="OnTrusted"/>; Deny and close leave the source as it was.
/// </summary>
public sealed partial class LibraryTrustDialogViewModel(string url, LibraryCadence cadence, int cadenceDays) : LibraryDialogViewModelBase
{
    /// <summary>
    /// Set by whoever opened the dialog; Trust awaits it after the dialog has asked to close.
    /// </summary>
    public Func<Task>? OnTrusted { get; set; }

    public string Url => url;
    /// <summary>
    /// Case-insensitive prefix check, so a plain http address gives false.
    /// </summary>
    public bool IsHttps => url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EverySessionSelected), nameof(Every7DaysSelected), nameof(ManualSelected))]
    private LibraryCadence _cadence = cadence;

    /// <summary>
    /// Only SelectEvery7Days changes the days; choosing another cadence keeps the earlier count,
    /// and the opener stores whatever count is left.
    /// </summary>
    public int CadenceDays { get; private set; } = cadenceDays;

    public bool EverySessionSelected => Cadence == LibraryCadence.EverySession;
    public bool Every7DaysSelected => Cadence == LibraryCadence.EveryNDays;
    public bool ManualSelected => Cadence == LibraryCadence.Manual;

    [RelayCommand]
    private void SelectEverySession() => Cadence = LibraryCadence.EverySession;

    [RelayCommand]
    private void SelectEvery7Days()
    {
        CadenceDays = 7;
        Cadence = LibraryCadence.EveryNDays;
    }

    [RelayCommand]
    private void SelectManual() => Cadence = LibraryCadence.Manual;

    [RelayCommand]
    private async Task Trust()
    {
        // The dialog asks to close first, so the host clears Current before the callback, which
        // may await a refresh, runs.
        RequestClose();
        if (OnTrusted is not null)
            await OnTrusted();
    }

    [RelayCommand]
    private void Deny() => RequestClose();
}

/// <summary>The converters the library's views name.</summary>
public static class LibraryConverters
{
    /// <summary>True when every bound value is true.</summary>
    public static Avalonia.Data.Converters.IMultiValueConverter AllTrue { get; }
        = new Avalonia.Data.Converters.FuncMultiValueConverter<object?, bool>(values => values.All(v => v is true));

    /// <summary>
    /// SemiBold for true, Normal for false.
    /// </summary>
    public static Avalonia.Data.Converters.IValueConverter SelectedToBold { get; }
        = new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Media.FontWeight>(on => on ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal);

    public static Avalonia.Data.Converters.IValueConverter NotBool { get; }
        = new Avalonia.Data.Converters.FuncValueConverter<bool, bool>(v => !v);
}
