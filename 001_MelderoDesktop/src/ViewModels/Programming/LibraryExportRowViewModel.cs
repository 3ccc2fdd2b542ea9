using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>A library record offered to the export dialog.</summary>
public sealed record LibraryEntry(string Id, string Name, string? Description, bool IsSelected = false);

/// <summary>One toggle row of the export dialog; the first nine answer the keys 1 to 9.</summary>
public sealed partial class LibraryExportRowViewModel(LibraryEntry entry) : ObservableObject
{
    public string Id { get; } = entry.Id;
    public string Name { get; } = entry.Name;
    public string? Description { get; } = entry.Description;

    [ObservableProperty]
    private bool _isSelected = entry.IsSelected;
}
