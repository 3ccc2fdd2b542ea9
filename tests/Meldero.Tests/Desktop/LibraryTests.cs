/*
 * Tests the Programming mode's sequence library end to end through its view models: saving with
 * lock and name checks, browsing and filtering, export and import of packs, folder and web sources
 * with trust and refresh, and name conflicts between sources. Every library is built by Create on
 * its own temporary folder, and its Loaded task is awaited before any test touches it. Save and
 * WithPrograms build on Create to fill a library through the same save dialog a user would see.
 * Dialogs show one at a time through Library.Dialogs.Current, and each test reads and completes
 * them in order.
 */
using System.Net;
using System.Net.Sockets;
using Meldero.Desktop.Library;
using Meldero.Desktop.ViewModels.Programming;
using Xunit;

namespace Meldero.Tests.Desktop;

/// <summary>Programming's sequence library through the view models, made as the App makes them.</summary>
public sealed class LibraryTests
{
    /// <summary>
    /// Each call makes a new temporary directory, so libraries and export targets never share files
    /// unless a test passes the same folder on purpose.
    /// </summary>
    private static string Folder() => Directory.CreateTempSubdirectory("meldero-lib").FullName;

    private static async Task<ProgrammingViewModel> Create(string? folder = null)
    {
        // EnsureDefaultSource runs before the view model is built, so the local source exists when
        // the library view model loads.
        var library = new LibraryService(folder ?? Folder());
        library.EnsureDefaultSource();
        var vm = new ProgrammingViewModel(null, null, library: library);
        // Library is assumed non-null because a LibraryService was passed in. Awaiting Loaded
        // makes sure List and the browser reflect the folder before any assertions.
        await vm.Library!.Loaded;
        return vm;
    }

    /// <summary>
    /// Saving always goes through the save dialog. The listing must parse for the dialog to appear,
    /// and SaveAsync commits under the given name and lock flag.
    /// </summary>
    private static async Task Save(ProgrammingViewModel vm, string source, string name, bool protect = false)
    {
        vm.Listing.Text = source;
        vm.SaveSequenceCommand.Execute(null);
        var dialog = Assert.IsType<LibrarySaveDialogViewModel>(vm.Library!.Dialogs.Current);
        dialog.Name = name;
        dialog.Protect = protect;
        await dialog.SaveAsync();
    }

    [Fact]
    public async Task Save_the_program_then_a_collision_and_a_locked_record()
    {
        var vm = await Create();
        vm.Listing.Text = "PROMPT -> A\nDISPLAY A * 2\n";
        vm.SaveSequenceCommand.Execute(null);
        Assert.True(vm.ShowLibraryDialogHost);
        var dialog = Assert.IsType<LibrarySaveDialogViewModel>(vm.Library!.Dialogs.Current);
        dialog.Name = "double";
        dialog.Description = "Twice the input";
        // The category id "finance" is stored with a display name of "Finance", as the tuple check
        // below shows.
        dialog.SelectCategory("finance");
        dialog.NewTagText = "money";
        dialog.AddTag();
        dialog.Protect = true;
        await dialog.SaveAsync();

        Assert.False(vm.ShowLibraryDialogHost);
        var item = Assert.Single(vm.Library.Service.List());
        Assert.Equal(("double", "Twice the input", "Finance", true), (item.Name, item.Description, item.Category, item.Locked));
        Assert.Equal(["money"], item.Tags);

        // Saving again under a locked name opens the same dialog in its locked state instead of
        // saving. ForceAsync replaces the record, and it comes out unlocked because this save
        // passes protect = false.
        await Save(vm, "DISPLAY 3\n", "double");
        var again = (LibrarySaveDialogViewModel)vm.Library.Dialogs.Current!;
        Assert.True(again.IsLocked);
        await again.ForceAsync();
        Assert.Null(vm.Library.Dialogs.Current);
        Assert.False(vm.Library.Service.List().Single().Locked);

        // With the name now unlocked, a third save is a plain collision. The dialog suggests the
        // next free name by adding 2, and SaveAsSuggestedAsync keeps both records.
        await Save(vm, "DISPLAY 4\n", "double");
        var collision = (LibrarySaveDialogViewModel)vm.Library.Dialogs.Current!;
        Assert.True(collision.IsCollision);
        Assert.Equal("Save as “double2”", collision.SaveAsLabel);
        await collision.SaveAsSuggestedAsync();
        Assert.Equal(["double", "double2"], vm.Library.Service.List().Select(i => i.Name));
    }

    [Fact]
    public async Task A_program_with_an_error_is_not_saved()
    {
        var vm = await Create();
        // An invalid listing stops the save before any dialog opens, and marks the failing line in
        // the listing.
        vm.Listing.Text = "A + -> x\n";
        vm.SaveSequenceCommand.Execute(null);
        Assert.Null(vm.Library!.Dialogs.Current);
        Assert.Equal(1, vm.Listing.ErrorLine);
    }

    private static async Task<ProgrammingViewModel> WithPrograms(string? folder = null)
    {
        var vm = await Create(folder);
        // Two programs saved one after another, so browse results come back in the order area,
        // gross.
        await Save(vm, "PROMPT -> r\nDISPLAY r * r * 3.14159\n", "area");
        await Save(vm, "PROMPT -> p\nDISPLAY p * 1.2\n", "gross");
        return vm;
    }

    [Fact]
    public async Task Browse_filter_chips_layouts_open_duplicate_and_note()
    {
        var vm = await WithPrograms();
        var library = vm.Library!;
        // OpenSave opens the save dialog on the existing gross record. ReplaceExistingAsync then
        // overwrites it in place with the finance category, the tax tag and a lock.
        library.OpenSave(library.Service.GetSequenceFile(library.Service.List().Single(i => i.Name == "gross").Id)!).SelectCategory("finance");
        var dialog = (LibrarySaveDialogViewModel)library.Dialogs.Current!;
        dialog.NewTagText = "tax";
        dialog.AddTag();
        dialog.Protect = true;
        await dialog.ReplaceExistingAsync();
        var browser = library.Browser;
        vm.SelectLibraryCommand.Execute(null);
        Assert.True(vm.ShowLibrary && library.IsBrowserOpen);
        Assert.Equal(["area", "gross"], browser.Entries.Select(e => e.Name));

        browser.SetViewModeCommand.Execute("Cards");
        Assert.True(browser.IsCards && !browser.IsRows);
        // Text filtering matches part of a name. Clearing the filter before toggling a tag keeps
        // the two filters from combining.
        browser.FilterText = "are";
        Assert.Equal("area", Assert.Single(browser.Entries).Name);
        browser.FilterText = "";
        browser.ToggleTagCommand.Execute("tax");
        Assert.Equal("gross", Assert.Single(browser.Entries).Name);
        // The second toggle turns the tax tag off again. Only one category exists, so selecting it
        // leaves the single finance program.
        browser.ToggleTagCommand.Execute("tax");
        browser.SelectCategoryCommand.Execute(Assert.Single(browser.Categories).Id);
        var gross = Assert.Single(browser.Entries);
        Assert.True(gross.IsFinance && gross.IsLocked && gross.IsExpandable);

        browser.ToggleRowExpanderCommand.Execute(gross.Id);
        Assert.True(browser.Entries.Single().IsLockedExpanded);
        // Duplicating a locked program makes an editable copy under the next free name, gross2.
        // Category selection is applied again before looking it up, since the entries must be
        // refreshed to include the copy.
        await browser.DuplicateAsEditableCommand.ExecuteAsync(gross.Id);
        browser.SelectCategoryCommand.Execute(browser.Categories.Single().Id);
        var copy = browser.Entries.Single(e => e.Name == "gross2");
        Assert.False(copy.IsLocked);

        browser.OpenNoteEditorCommand.Execute(copy.Id);
        browser.NoteDraft = "my copy";
        browser.SaveNoteCommand.Execute(null);
        Assert.Equal("my copy", library.Service.List().Single(i => i.Name == "gross2").Notes);

        browser.SetViewModeCommand.Execute("TwoPane");
        browser.SelectCommand.Execute(copy.Id);
        Assert.Contains("p * 1.2", browser.SelectedSourceText);
        // Opening an entry loads its source into the listing and switches the view to the programs
        // listing.
        browser.OpenCommand.Execute(copy.Id);
        Assert.True(vm.IsProgramsSelected && vm.IsListingActive);
        Assert.Contains("p * 1.2", vm.Listing.Text);
    }

    [Fact]
    public async Task Export_plain_and_executable_then_import_into_a_fresh_library()
    {
        var vm = await WithPrograms();
        var browser = vm.Library!.Browser;
        var folder = Folder();
        string? plain = null, executable = null;
        // The export callback stands in for the file dialog and is called once per export. Both
        // times it toggles row 1 so that both programs are included. The first call returns a
        // plain pack path. The second picks the executable format before returning its path.
        browser.ExportRequested = dialog =>
        {
            dialog.ToggleRowCommand.Execute(dialog.Rows[1].Id);
            if (plain is null)
                return Task.FromResult<string?>(plain = Path.Combine(folder, "two.catpack"));
            dialog.SelectExecutableCommand.Execute(null);
            return Task.FromResult<string?>(executable = Path.Combine(folder, "two.castexec"));
        };
        await browser.ExportRowCommand.ExecuteAsync(browser.Entries[0].Id);
        await browser.ExportCommand.ExecuteAsync(browser.Entries[0].Id);

        var fresh = await Create();
        // The fresh library already has its own gross, so importing will meet one name that is
        // already taken.
        await Save(fresh, "DISPLAY 1\n", "gross");
        var target = fresh.Library!;
        await target.Browser.ImportFileAsync(plain!);
        var report = Assert.IsType<LibraryImportReportViewModel>(target.Dialogs.Current);
        // Each row pairs a name with IsOk and IsWarn: area is imported cleanly and gross is
        // flagged as a conflict.
        Assert.Equal([("area", true, false), ("gross", false, true)], report.Rows.Select(r => (r.Name, r.IsOk, r.IsWarn)));
        Assert.True(report.HasConflicts);
        report.DoneCommand.Execute(null);
        Assert.Null(target.Dialogs.Current);
        Assert.Equal(["area", "gross"], target.Browser.Entries.Select(e => e.Name));

        await target.Browser.ImportFileAsync(plain!);
        // Importing the same pack a second time reports area as already present rather than adding
        // it again.
        Assert.Equal("Already in the library", ((LibraryImportReportViewModel)target.Dialogs.Current!).Rows[0].Outcome);

        await target.Browser.ImportFileAsync(executable!);
        var refused = Assert.IsType<LibraryRefusedPackViewModel>(target.Dialogs.Current);
        Assert.Equal("two.castexec", refused.FileName);
        // An executable pack is refused on import in this setup, with a reason that cites the
        // signature. A file that is not a pack at all is refused with its own message.
        Assert.Contains("signature cannot be verified", refused.ReasonText);

        var notAPack = Path.Combine(folder, "notes.txt");
        await File.WriteAllTextAsync(notAPack, "hello");
        await target.Browser.ImportFileAsync(notAPack);
        Assert.Equal("This file is not a library pack.", Assert.IsType<LibraryRefusedPackViewModel>(target.Dialogs.Current).ReasonText);
    }

    [Fact]
    public async Task A_changed_executable_pack_is_refused_for_its_digest()
    {
        var vm = await WithPrograms();
        var pack = await vm.Library!.Service.ExportBundleAsync(vm.Library.Service.List().Select(i => i.Id).ToList(), true, default);
        // Changing one constant in the exported text changes the content after export, so the
        // digest no longer matches.
        var changed = System.Text.Encoding.UTF8.GetString(pack).Replace("3.14159", "3");
        var info = await vm.Library.Service.InspectBundleAsync(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(changed)), "x.castexec", default);
        Assert.False(info.Trusted);
        Assert.False(info.DigestValid);
        // Inspection still lists the exported names even though the pack is neither trusted nor
        // valid.
        Assert.Equal(["area", "gross"], info.Exports);
    }

    [Fact]
    public async Task Folder_source_trusted_then_refreshed_shows_its_programs()
    {
        var source = await WithPrograms();
        var shared = Folder();
        var ids = source.Library!.Service.List().Select(i => i.Id).ToList();
        await File.WriteAllBytesAsync(Path.Combine(shared, "team.catpack"), await source.Library.Service.ExportBundleAsync(ids, false, default));

        var vm = await Create();
        var manager = vm.Library!.SourceManager;
        vm.Library.Browser.OpenSourcesCommand.Execute(null);
        Assert.True(vm.Library.IsSourceManagerOpen);
        // FolderPickRequested stands in for the folder picker and returns the shared folder under
        // the name Team.
        manager.FolderPickRequested = () => Task.FromResult<FolderPick?>(new FolderPick(shared, "Team"));
        await manager.AddFolderCommand.ExecuteAsync(null);
        var team = manager.Sources.Single(s => s.DisplayName == "Team");
        Assert.True(team.Untrusted && team.ShowReviewAndTrust);
        // A newly added folder starts out untrusted, with no programs counted, and the trust
        // dialog opens at once.
        Assert.Equal(0, team.Count);
        var trust = Assert.IsType<LibraryTrustDialogViewModel>(vm.Library.Dialogs.Current);
        trust.SelectEvery7DaysCommand.Execute(null);
        await trust.TrustCommand.ExecuteAsync(null);

        team = manager.Sources.Single(s => s.DisplayName == "Team");
        Assert.True(team.Trusted);
        // Trusting the folder loads its pack, giving a count of 2, and stores the chosen refresh
        // cadence as display text.
        Assert.Equal((2, "every 7 days"), (team.Count, team.CadenceText));
        await manager.RefreshSourceCommand.ExecuteAsync(team.Id);
        var browser = vm.Library.Browser;
        Assert.Contains(browser.Sources, s => s.DisplayName == "Team" && s.Count == 2 && s.ShowCount);
        browser.SelectSourceCommand.Execute(team.Id);
        Assert.Equal(["area", "gross"], browser.Entries.Select(e => e.Name));
        // Programs from a trusted source are added to the service's Registry by name, so area
        // resolves there.
        Assert.True(vm.Library.Service.Registry.TryGet("area", out _));
    }

    [Fact]
    public async Task A_name_in_two_sources_is_a_conflict_until_one_is_used()
    {
        var team = await Create();
        // The team version of gross multiplies by 1.25, while the local copy from WithPrograms
        // uses 1.2, so the same name holds different code in two sources.
        await Save(team, "PROMPT -> p\nDISPLAY p * 1.25\n", "gross");
        var shared = Folder();
        await File.WriteAllBytesAsync(Path.Combine(shared, "team.catpack"),
            await team.Library!.Service.ExportBundleAsync(team.Library.Service.List().Select(i => i.Id).ToList(), false, default));

        var vm = await WithPrograms();
        var library = vm.Library!;
        await library.SourceManager.AddFolderAsync(new FolderPick(shared, "Team"));
        await ((LibraryTrustDialogViewModel)library.Dialogs.Current!).TrustCommand.ExecuteAsync(null);
        // HasSource false picks the local record, which is flagged as a conflict and can be
        // expanded to show the options.
        var mine = library.Browser.Entries.Single(e => e.Name == "gross" && !e.HasSource);
        Assert.True(mine.HasConflict && mine.IsExpandable);

        library.Browser.ToggleRowExpanderCommand.Execute(mine.Id);
        Assert.Equal(2, library.Browser.ConflictOptions.Count);
        // One option has the source id "local" and the other belongs to the team source. The test
        // picks the team option before running ConflictUseMineCommand.
        library.Browser.SelectConflictOptionCommand.Execute(library.Browser.ConflictOptions.Single(o => o.SourceId != "local").Id);
        await library.Browser.ConflictUseMineCommand.ExecuteAsync(null);

        Assert.DoesNotContain(library.Browser.Entries, e => e.HasConflict);
        // After the command no entry is left in conflict, and the local record's rendered source
        // holds the team's 1.25.
        Assert.Contains("1.25", library.Render(library.Service.GetSequenceFile(mine.Id)!));
    }

    [Fact]
    public async Task Web_share_at_a_local_listener_added_refreshed_and_removed()
    {
        var source = await WithPrograms();
        var pack = await source.Library!.Service.ExportBundleAsync(source.Library.Service.List().Select(i => i.Id).ToList(), false, default);
        // Binding to port 0 lets the system pick a free port. That port is read and released, and
        // the HttpListener then binds to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Background loop that answers every request with the same pack and an ETag of "v1" until
        // the listener stops.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                context.Response.Headers["ETag"] = "\"v1\"";
                await context.Response.OutputStream.WriteAsync(pack);
                context.Response.Close();
            }
        });

        var folder = Folder();
        var vm = await Create(folder);
        var manager = vm.Library!.SourceManager;
        manager.WebShareUrl = "not a url";
        // A URL that does not parse disables the add command through CanExecute.
        Assert.False(manager.AddWebShareCommand.CanExecute(null));
        manager.WebShareUrl = $"http://127.0.0.1:{port}/team.catpack";
        manager.AddWebShareCommand.Execute(null);
        var trust = Assert.IsType<LibraryTrustDialogViewModel>(vm.Library.Dialogs.Current);
        // The share uses plain http, so the trust dialog reports it as not https.
        Assert.False(trust.IsHttps);
        trust.SelectManualCommand.Execute(null);
        await trust.TrustCommand.ExecuteAsync(null);

        var web = manager.Sources.Single(s => s.IsWeb);
        // A web source gives the count of its pack, is read-only, and starts with the manual
        // cadence chosen in the trust dialog.
        Assert.Equal((2, true, "manual only"), (web.Count, web.ReadOnly, web.CadenceText));
        manager.SetCadenceEverySessionCommand.Execute(web.Id);
        await manager.RefreshSourceCommand.ExecuteAsync(web.Id);
        Assert.Equal("every session", manager.Sources.Single(s => s.IsWeb).CadenceText);

        listener.Stop();
        // With the listener stopped, a refresh fails. The source is marked stale and the browser
        // shows it as offline.
        await manager.RefreshSourceCommand.ExecuteAsync(web.Id);
        Assert.True(manager.Sources.Single(s => s.IsWeb).IsStale);
        Assert.Contains(vm.Library.Browser.Sources, s => s.Offline);
        // A new library on the same folder still lists both programs, so what was fetched earlier
        // was kept on disk.
        var restarted = await Create(folder);
        Assert.Equal(2, restarted.Library!.Service.List().Count);

        // Removing the source also removes its programs from the browser.
        manager.RemoveSourceCommand.Execute(web.Id);
        Assert.DoesNotContain(manager.Sources, s => s.IsWeb);
        Assert.Empty(vm.Library.Browser.Entries);
    }
}
