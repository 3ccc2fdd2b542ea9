/*
 * Backs the profile list screen by mirroring the store into rows and reporting user actions
 * through events. Each command that changes data calls the store, then Reload, which rebuilds Rows
 * and the footer from GetAll, and then raises ProfilesChanged. Navigation, opening the editor,
 * picking an import file and writing exports are all left to event subscribers. The store must be
 * non-null because the constructor already reloads from it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Meldero.Desktop.Settings;
using Meldero.Build;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Meldero.Desktop.ViewModels.Tape;

/// <summary>Profile-manager screen model.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed partial class TapeProfileManagerViewModel : ObservableObject
{
    private readonly ITapeProfilesStore _store;

    /// <summary>
    /// Placeholder text only until the constructor's Reload replaces it.
    /// </summary>
    [ObservableProperty] private string _footerCountText = "0 profiles · stored on this device";

    public TapeProfileManagerViewModel(ITapeProfilesStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        Rows = new ObservableCollection<TapeProfileRowViewModel>();
        Reload();
    }

    public ObservableCollection<TapeProfileRowViewModel> Rows { get; }

    public event EventHandler? BackRequested;

    /// <summary>
    /// A null argument asks for a new profile; otherwise it carries the row's stored profile.
    /// </summary>
    public event EventHandler<TapeProfile?>? EditRequested;

    public event EventHandler? ImportRequested;

    /// <summary>
    /// Carries the JSON for every profile; where it is written is up to the handler.
    /// </summary>
    public event EventHandler<string>? ExportAllRequested;

    public event EventHandler<TapeProfileExportRequest>? ExportOneRequested;

    public event EventHandler? ProfilesChanged;

    [RelayCommand]
    private void Back()
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void NewProfile()
    {
        EditRequested?.Invoke(this, null);
    }

    /// <summary>
    /// A null row is ignored, as in every row command here.
    /// </summary>
    [RelayCommand]
    private void EditRow(TapeProfileRowViewModel? row)
    {
        if (row is not null)
        {
            EditRequested?.Invoke(this, row.Profile);
        }
    }

    [RelayCommand]
    private void DuplicateRow(TapeProfileRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // The store acts by id, and Reload then rebuilds all rows, so the copy appears wherever
        // the store places it.
        _store.Duplicate(row.Id);
        Reload();
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void SetDefaultRow(TapeProfileRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        _store.SetDefault(row.Id);
        Reload();
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void DeleteRow(TapeProfileRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        _store.Delete(row.Id);
        Reload();
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ExportRow(TapeProfileRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        var json = TapeProfileTransfer.ExportOne(row.Profile);
        // The profile name travels with the JSON so the handler can name the output.
        ExportOneRequested?.Invoke(this, new TapeProfileExportRequest(row.Profile.Name, json));
    }

    [RelayCommand]
    private void Import()
    {
        ImportRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ExportAll()
    {
        var json = TapeProfileTransfer.ExportAll(_store.GetAll());
        ExportAllRequested?.Invoke(this, json);
    }

    public void ApplyReorder(IReadOnlyList<string> orderedIds)
    {
        ArgumentNullException.ThrowIfNull(orderedIds);
        // Only the ids are passed on; the list then shows whatever order the store returns.
        _store.Reorder(orderedIds);
        Reload();
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Persist an edited profile (added when it has no id or is not yet stored).</summary>
    public void SaveProfile(TapeProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // An empty id skips Update entirely; otherwise, an Update that returns false (profile not
        // stored) falls back to Add.
        if (string.IsNullOrEmpty(profile.Id) || !_store.Update(profile))
        {
            _store.Add(profile);
        }

        Reload();
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Import profiles from JSON text (ids cleared, none marked default).</summary>
    public int ImportJson(string json)
    {
        // Ids are cleared so the store treats each profile as new, and the default flag is cleared
        // so an import cannot take over the existing default.
        var imported = TapeProfileTransfer.Import(json);
        foreach (var p in imported)
        {
            p.Id = string.Empty;
            p.IsDefault = false;
            _store.Add(p);
        }

        Reload();
        // Reload runs in any case, but listeners are told only when at least one profile was
        // added.
        if (imported.Count > 0)
        {
            ProfilesChanged?.Invoke(this, EventArgs.Empty);
        }

        return imported.Count;
    }

    public void Reload()
    {
        // Rows are rebuilt from scratch, so a row object held from before a reload no longer
        // appears in the list.
        Rows.Clear();

        foreach (var p in _store.GetAll())
        {
            Rows.Add(new TapeProfileRowViewModel(p));
        }

        var n = Rows.Count;
        // 0 gives "0 profiles", 1 gives "1 profile" and 3 gives "3 profiles", each followed by the
        // storage note.
        FooterCountText = (n == 1 ? "1 profile" : n.ToString(CultureInfo.InvariantCulture) + " profiles")
            + " · stored on this device";
    }
}

/// <summary>JSON payload produced for per-row export.</summary>
[ReactorObfuscation(Exclude = true)]
public sealed class TapeProfileExportRequest
{
    public TapeProfileExportRequest(string profileName, string json)
    {
        ProfileName = profileName;
        Json = json;
    }

    public string ProfileName { get; }

    public string Json { get; }
}
