/*
 * Lets the user reorder tape profile rows by dragging a grip handle, and does the file-picker side
 * of import and export. Pointer handlers are registered on the whole control in the bubble phase.
 * A press on the grip records the row, each move shifts that row live in the view-model's Rows
 * collection, and release commits the resulting id order through ApplyReorder. The view-model
 * raises import and export events; the handlers open platform pickers, then read JSON back into
 * the view-model or write its JSON to disk.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Meldero.Desktop.Localisation;
using Meldero.Desktop.ViewModels.Tape;

namespace Meldero.Desktop.Views.Tape;

/// <summary>Manage tape profiles: drag-reorder, edit/duplicate, import/export.
/// Drag handling and file pickers live here; everything else is on the view-model.</summary>
public partial class TapeProfileManagerView : UserControl
{
    /// <summary>
    /// Drag state is set only by a press on the grip and cleared on every release.
    /// </summary>
    private TapeProfileRowViewModel? _dragRow;
    private bool _dragging;
    private Point _dragStart;

    public TapeProfileManagerView()
    {
        InitializeComponent();
        // Hook runs on each DataContext change, so a newly assigned view-model gets the picker
        // handlers.
        DataContextChanged += (_, _) => Hook();
        AddHandler(PointerPressedEvent, OnPointerPressed, RoutingStrategies.Bubble);
        AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Bubble);
        AddHandler(PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Bubble);
    }

    private TapeProfileManagerViewModel? ViewModel => DataContext as TapeProfileManagerViewModel;

    private void Hook()
    {
        var vm = ViewModel;
        if (vm is null) return;
        // Removing before adding keeps one subscription per handler when Hook runs again for the
        // same view-model.
        vm.ImportRequested -= OnImportRequested;
        vm.ImportRequested += OnImportRequested;
        vm.ExportAllRequested -= OnExportAllRequested;
        vm.ExportAllRequested += OnExportAllRequested;
        vm.ExportOneRequested -= OnExportOneRequested;
        vm.ExportOneRequested += OnExportOneRequested;
    }

    // ----- drag-to-reorder (only from the grip handle) -----

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is not Control src) return;
        // walk up to find the grip handle, then the row's view-model
        var grip = src as TextBlock ?? src.FindAncestorOfType<TextBlock>();
        if (grip is null || grip.Name != "PART_Grip") return;
        if (grip.DataContext is TapeProfileRowViewModel row)
        {
            _dragRow = row;
            _dragging = true;
            _dragStart = e.GetPosition(this);
            e.Handled = true;
        }
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragging || _dragRow is null || ViewModel is not { } vm) return;
        var list = this.FindControl<Avalonia.Controls.ItemsControl>("PART_RowList");
        if (list is null) return;
        var position = e.GetPosition(list);
        // The source index is looked up again on every move, because earlier moves have already
        // shifted the dragged row.
        var from = vm.Rows.IndexOf(_dragRow);
        var to = IndexAt(list, position);
        if (to >= 0 && to != from && from >= 0) vm.Rows.Move(from, to);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!(_dragging && ViewModel is { } vm)) { _dragging = false; _dragRow = null; return; }
        _dragging = false;
        _dragRow = null;
        // A release within 2 px of the press height, e.g. pressed at Y=100 and released at
        // Y=101.5, skips ApplyReorder.
        if (Math.Abs(e.GetPosition(this).Y - _dragStart.Y) < 2) return; // a plain click
        var ids = vm.Rows.Select(r => r.Id).ToArray();
        vm.ApplyReorder(ids);
    }

    private static int IndexAt(Avalonia.Controls.ItemsControl list, Point position)
    {
        for (int i = 0; i < list.ItemCount; i++)
        {
            var c = list.ContainerFromIndex(i);
            if (c is null) continue;
            var origin = c.TranslatePoint(new Point(), list);
            // Returns the first row whose bottom edge lies below the pointer. With rows 30 px tall
            // at Y 0, 30 and 60, a pointer at Y=45 gives index 1. Rows without a realized
            // container are skipped.
            if (position.Y < (origin?.Y ?? 0) + c.Bounds.Height) return i;
        }
        // A pointer past the last row targets the last index; an empty list gives -1, which
        // OnPointerMoved ignores.
        return list.ItemCount - 1;
    }

    // ----- import / export via Avalonia file pickers -----

    private async void OnImportRequested(object? sender, EventArgs e)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is not { CanOpen: true } || ViewModel is null) return;
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import tape profiles".Tr(),
            AllowMultiple = false,
            FileTypeFilter = new[] { JsonFileType() },
        });
        var file = files.FirstOrDefault();
        if (file is null) return;
        // Only IO and JSON parse failures are swallowed here, including any thrown from
        // ImportJson; other exceptions escape the async void handler.
        try
        {
            await using var stream = await file.OpenReadAsync();
            using var reader = new StreamReader(stream);
            var json = await reader.ReadToEndAsync();
            ViewModel.ImportJson(json);
        }
        catch (Exception ex) when (ex is IOException or Newtonsoft.Json.JsonException)
        {
            // unreadable file → nothing imported; same silent outcome as malformed content
        }
    }

    /// <summary>
    /// Export-all always suggests the same base name; the save routine appends .json.
    /// </summary>
    private async void OnExportAllRequested(object? sender, string json)
        => await SaveJsonAsync("meldero-tape-profiles", json);

    private async void OnExportOneRequested(object? sender, TapeProfileExportRequest request)
        => await SaveJsonAsync(SafeFileName(request.ProfileName), request.Json);

    private async System.Threading.Tasks.Task SaveJsonAsync(string suggestedName, string json)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is not { CanSave: true }) return;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export tape profiles".Tr(),
            SuggestedFileName = suggestedName + ".json",
            DefaultExtension = "json",
            FileTypeChoices = new[] { JsonFileType() },
        });
        // A cancelled save dialog returns null, and nothing is written.
        if (file is null) return;
        try
        {
            await using var stream = await file.OpenWriteAsync();
            // The writer is disposed before the stream, so its buffered text is flushed first.
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(json);
        }
        catch (IOException)
        {
            // dest not writable → nothing written
        }
    }

    private static FilePickerFileType JsonFileType() => new("Tape profiles (JSON)".Tr())
    {
        Patterns = new[] { "*.json" },
    };

    private static string SafeFileName(string name)
    {
        // Blank names fall back to "tape-profile". Otherwise the name is trimmed and each invalid
        // file-name character becomes '-', e.g. " My/Tape " gives "My-Tape" where '/' is invalid.
        var n = string.IsNullOrWhiteSpace(name) ? "tape-profile" : name.Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '-');
        return n;
    }
}
