/*
 * Holds the state of the save-to-library dialog: flags for a name collision, a locked item or an
 * older version, an optional alert, and the editable name, description, category and tag choices.
 * The flags and the alert set the header title, subtitle and tile style, while the name is checked
 * against the existing names as it changes. Save, Cancel and Exit raise Closed with true or false,
 * and GetSaveRequest turns the current input into trimmed values and the selected metadata.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MetadataBridge = Tape.Library.Save.LibraryExportMetadataFilter;
using Tape.Library.Save;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>
/// App-level viewmodel for the LibrarySaveDialog surface. Pairs the
/// collision/lock/older state with the name, description and soft metadata
/// captured before the explicit save.
/// </summary>
public sealed partial class LibrarySaveDialogViewModel : ObservableObject
{
    private readonly HashSet<string> _existingNames;

    public LibrarySaveDialogViewModel(
        bool isCollision,
        bool isLocked,
        bool isOlder,
        string? alertText,
        string? name,
        string? description,
        IEnumerable<SaveCategoryOption>? categories,
        IEnumerable<SaveTagOption>? tags,
        IEnumerable<string>? existingNames)
    {
        // The set is case-insensitive, so "Loan" and "loan" count as the same existing name.
        _existingNames = new HashSet<string>(
            existingNames ?? [],
            StringComparer.OrdinalIgnoreCase);
        IsCollision = isCollision;
        IsLocked = isLocked;
        IsOlder = isOlder;
        AlertText = alertText;
        // These assign the backing fields directly, so no change notices fire during construction.
        _name = name ?? string.Empty;
        _description = description ?? string.Empty;
        Categories = [.. categories ?? []];
        Tags = [.. tags ?? []];
    }

    public ObservableCollection<SaveCategoryOption> Categories { get; }

    public ObservableCollection<SaveTagOption> Tags { get; }

    public bool IsCollision { get; }

    public bool IsLocked { get; }

    public bool IsOlder { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NameTaken))]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    public string? AlertText { get; }

    public bool HasAlert => !string.IsNullOrWhiteSpace(AlertText);

    public bool IsWarnAlert => HasAlert && !IsSoftAlert;

    /// <summary>
    /// A non-blank alert that contains "saved" in any case is soft, for example "Last saved copy
    /// differs"; any other non-blank alert is a warning.
    /// </summary>
    public bool IsSoftAlert => HasAlert && AlertText?.IndexOf("saved", StringComparison.OrdinalIgnoreCase) >= 0;

    public bool IsHeaderWarnTile => IsHeaderWarn || IsHeaderLock;

    public bool IsHeaderSave => !HasAlert;

    public bool IsHeaderWarn => HasAlert && !IsSoftAlert;

    public bool IsHeaderLock => IsLocked;

    /// <summary>
    /// The flags are checked in the order locked, collision, older, so a locked item that also
    /// collides shows "Locked".
    /// </summary>
    public string HeaderTitle => IsLocked
        ? "Locked"
        : IsCollision
            ? "Name already in use"
            : IsOlder
                ? "This version is older than what is saved"
                : "Save to library";

    public string HeaderSubtitle => IsLocked
        ? "Library item is read-only."
        : IsCollision
            ? "Choose a different name or overwrite the existing entry."
            : IsOlder
                ? "Saving will replace the newer file at this name."
                : "Metadata stays local until the file is saved.";

    /// <summary>
    /// The name is trimmed before the lookup, so " loan " is taken when "Loan" exists; a blank name
    /// is never taken.
    /// </summary>
    public bool NameTaken => !string.IsNullOrWhiteSpace(Name) &&
        _existingNames.Contains(Name.Trim());

    public event Action<bool>? Closed;

    [RelayCommand]
    private void SelectCategory(string? hueClass)
    {
        foreach (var category in Categories)
        {
            category.Selected = string.Equals(
                category.HueClass,
                hueClass,
                StringComparison.OrdinalIgnoreCase);
        }
    }

    [RelayCommand]
    private void ToggleTag(string? tag)
    {
        if (tag is null)
        {
            return;
        }

        // Every option whose tag matches, ignoring case, is flipped, not just the first.
        foreach (var option in Tags)
        {
            if (string.Equals(option.Tag, tag, StringComparison.OrdinalIgnoreCase))
            {
                option.Selected = !option.Selected;
            }
        }
    }

    [RelayCommand]
    private void Save() => Closed?.Invoke(true);

    [RelayCommand]
    private void Cancel() => Closed?.Invoke(false);

    /// <summary>
    /// Builds the result from the current input: a description that is blank after trimming comes
    /// back as null, categories hold at most one value, and tags keep the collection's order.
    /// </summary>
    public (string Name, string Description, IReadOnlyList<string>? Categories, IReadOnlyList<string>? Tags)
        GetSaveRequest()
    {
        var name = Name.Trim();
        var desc = Description.Trim();
        if (string.IsNullOrWhiteSpace(desc))
        {
            desc = null!;
        }

        string[] catSelection = [];
        // Uses the first selected option whose hue class maps to at least one category value, and
        // only the first of those values; a selected option with no mapped values is skipped.
        foreach (var option in Categories)
        {
            if (!option.Selected)
            {
                continue;
            }

            var values = MetadataBridge.CategoryValuesForHueClass(option.HueClass);
            if (values.Count > 0)
            {
                catSelection = [values[0]];
                break;
            }
        }

        return (name, desc!, catSelection, [.. Tags.Where(static t => t.Selected).Select(static t => t.Tag)]);
    }

    [RelayCommand]
    private void Exit() => Closed?.Invoke(false);
}

public sealed partial class SaveCategoryOption(
    string hueClass,
    string display,
    Color swatch,
    string? suggestion,
    bool selected) : ObservableObject
{
    public string HueClass { get; } = hueClass;

    public string Display { get; } = display;

    public Color Swatch { get; } = swatch;

    public string? Suggestion { get; } = suggestion;

    [ObservableProperty]
    private bool _selected = selected;

    public bool IsFinance => string.Equals(HueClass, "finance", StringComparison.OrdinalIgnoreCase);

    public bool IsGeometry => string.Equals(HueClass, "geometry", StringComparison.OrdinalIgnoreCase);

    public bool IsStats => string.Equals(HueClass, "stats", StringComparison.OrdinalIgnoreCase);

    public bool IsConvert => string.Equals(HueClass, "convert", StringComparison.OrdinalIgnoreCase);

    public bool IsEng => string.Equals(HueClass, "eng", StringComparison.OrdinalIgnoreCase);
}

public sealed partial class SaveTagOption(string tag, bool selected) : ObservableObject
{
    public string Tag { get; } = tag;

    [ObservableProperty]
    private bool _selected = selected;
}
