/*
 * Backs the library export dialog: one selectable row per library entry, a plain or executable
 * choice, and a count of selected rows that drives the button text and whether export is enabled.
 * Each selection change goes through ToggleRow, which flips a row and then recounts, so
 * SelectedCount and its dependent properties stay in step. Export and Cancel report the outcome
 * through RequestClose, true or false, for the hosting view to close on.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// Viewmodel for the LibraryExportDialog surface. Holds the selectable
/// <see cref="LibraryExportRowViewModel"/> rows, the plain/executable
/// choice and the export button state.
/// </summary>
public sealed partial class LibraryExportDialogViewModel : ObservableObject
{
    public ObservableCollection<LibraryExportRowViewModel> Rows { get; }

    /// <summary>
    /// The count is passed as the {0} argument, so the default template gives "3 selected" for
    /// three rows.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedCountText))]
    [NotifyPropertyChangedFor(nameof(CanExport))]
    [NotifyPropertyChangedFor(nameof(ExportLabel))]
    private string _countMessageTemplate = "{0} selected";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPlain))]
    private bool _executable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedCountText))]
    [NotifyPropertyChangedFor(nameof(CanExport))]
    [NotifyPropertyChangedFor(nameof(ExportLabel))]
    private int _selectedCount;

    /// <summary>
    /// Rows are created only here; a null list leaves the dialog empty, with a count of zero and
    /// export disabled.
    /// </summary>
    public LibraryExportDialogViewModel(IEnumerable<LibraryEntry>? entries = null)
    {
        Rows = [];
        if (entries is not null)
        {
            foreach (var entry in entries)
            {
                Rows.Add(new LibraryExportRowViewModel(entry));
            }
        }

        RecomputeCounts();
    }

    public bool IsPlain => !Executable;

    public bool CanExport => SelectedCount > 0;

    public string SelectedCountText => FormatCountText(SelectedCount);

    /// <summary>
    /// With two rows selected the label reads "Export 2"; with none it is plain "Export".
    /// </summary>
    public string ExportLabel => SelectedCount == 0 ? "Export" : $"Export {SelectedCount}";

    public event Action<bool>? RequestClose;

    [RelayCommand]
    private void ToggleRow(string? id)
    {
        if (id is null)
        {
            return;
        }

        // The match is ordinal and case-sensitive, and only the first row with the id is flipped;
        // an unknown id changes nothing, but the recount still runs.
        for (var i = 0; i < Rows.Count; i++)
        {
            if (!string.Equals(Rows[i].Id, id, StringComparison.Ordinal))
            {
                continue;
            }

            Rows[i].IsSelected = !Rows[i].IsSelected;
            break;
        }

        RecomputeCounts();
    }

    [RelayCommand]
    private void SelectPlain() => Executable = false;

    [RelayCommand]
    private void SelectExecutable() => Executable = true;

    [RelayCommand]
    private Task Export()
    {
        RequestClose?.Invoke(true);
        return Task.CompletedTask;
    }

    public void Cancel() => RequestClose?.Invoke(false);

    private string FormatCountText(int count) =>
        string.Format(
            CultureInfo.InvariantCulture,
            CountMessageTemplate,
            count.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Counts from scratch instead of adding or subtracting one, so the total is right whatever
    /// state the rows were in; assigning SelectedCount raises change notices for the text, the
    /// label and CanExport.
    /// </summary>
    private void RecomputeCounts()
    {
        var selected = 0;
        foreach (var row in Rows)
        {
            if (row.IsSelected)
            {
                selected++;
            }
        }

        SelectedCount = selected;
    }
}
