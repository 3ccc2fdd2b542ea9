using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Meldero.Desktop.ViewModels.Programming;

/// <summary>A dialog of the library: the dialog host shows it until it asks to close.</summary>
public abstract partial class LibraryDialogViewModelBase : ObservableObject
{
    public event EventHandler? CloseRequested;

    [RelayCommand]
    public void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);
}

/// <summary>The library's dialog host: one dialog at a time over the Programming surface.</summary>
public sealed partial class LibraryDialogsViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen))]
    private LibraryDialogViewModelBase? _current;

    public bool IsOpen => Current is not null;

    public T Show<T>(T dialog) where T : LibraryDialogViewModelBase
    {
        dialog.CloseRequested += (_, _) =>
        {
            if (ReferenceEquals(Current, dialog))
                Current = null;
        };
        Current = dialog;
        return dialog;
    }
}

/// <summary>The style class of a category label ("Finance" is "finance"); null for none or an unknown one.</summary>
public static class LibraryCategoryHue
{
    private static readonly (string Label, string Hue)[] Hues =
        [("Finance", "finance"), ("Geometry", "geometry"), ("Statistics", "stats"), ("Conversion", "convert"), ("Engineering", "eng")];

    public static IReadOnlyList<(string Label, string Hue)> All => Hues;

    public static string? ClassFor(string? category)
        => Hues.FirstOrDefault(h => string.Equals(h.Label, category, StringComparison.OrdinalIgnoreCase)
            || string.Equals(h.Hue, category, StringComparison.OrdinalIgnoreCase)).Hue;
}
