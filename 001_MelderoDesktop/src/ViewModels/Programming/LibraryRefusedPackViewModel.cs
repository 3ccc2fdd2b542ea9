/*
 * Read-only text for a dialog shown when a pack file is refused: the file name, the reason, and
 * fixed subtitle and hint strings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.Programming;

public sealed class LibraryRefusedPackViewModel(string fileName, string reason) : LibraryDialogViewModelBase
{
    public string Subtitle => "This pack was refused — check on your end";

    public string FileName { get; } = fileName;

    public string ReasonText { get; } = reason;

    public string HintText => "If you trust the source, ask for a re-export.";
}
