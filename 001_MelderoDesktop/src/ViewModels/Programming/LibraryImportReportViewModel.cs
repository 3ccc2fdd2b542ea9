/*
 * Presents the outcome of an import as a title, a subtitle and a list of per-pack rows, each
 * flagged ok, skip or warn. The row list and HasConflicts are built in the constructor. Done first
 * invokes the optional close callback with true and then calls the base class's RequestClose.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// Viewmodel for the import report.
/// </summary>
public sealed partial class LibraryImportReportViewModel : LibraryDialogViewModelBase
{
    private readonly Action<bool>? _requestClose;

    public ObservableCollection<LibraryImportReportRow> Rows { get; }

    public LibraryImportReportViewModel(
        string title,
        string subtitle,
        IEnumerable<LibraryImportReportRow>? rows = null,
        Action<bool>? requestClose = null)
    {
        Title = title;
        Subtitle = subtitle;
        _requestClose = requestClose;
        Rows = [.. rows ?? []];
        // Evaluated once at construction, so rows added to the collection later do not change it.
        HasConflicts = Rows.Any(static r => r.IsWarn);
    }

    public string Title { get; }

    public string Subtitle { get; }

    public bool HasConflicts { get; }

    /// <summary>
    /// Counts every row whatever its outcome, for example "5 packs".
    /// </summary>
    public string SummaryText => $"{Rows.Count} packs";

    [RelayCommand]
    private void Done()
    {
        _requestClose?.Invoke(true);
        RequestClose();
    }
}

/// <summary>
/// One pack row in the import report — name plus an outcome phrase.
/// </summary>
public sealed class LibraryImportReportRow(
    string name,
    string outcome,
    bool isOk,
    bool isSkip,
    bool isWarn)
{
    public string Name { get; } = name;

    public string Outcome { get; } = outcome;

    public bool IsOk { get; } = isOk;

    public bool IsSkip { get; } = isSkip;

    public bool IsWarn { get; } = isWarn;
}
