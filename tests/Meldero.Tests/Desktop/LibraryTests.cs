using Meldero.Desktop.Library;
using Meldero.Desktop.ViewModels.Programming;
using Xunit;

namespace Meldero.Tests.Desktop;

/// <summary>Programming's sequence library through the view models, made as the App makes them.</summary>
public sealed class LibraryTests
{
    private static string Folder() => Directory.CreateTempSubdirectory("meldero-lib").FullName;

    private static async Task<ProgrammingViewModel> Create(string? folder = null)
    {
        var library = new LibraryService(folder ?? Folder());
        library.EnsureDefaultSource();
        var vm = new ProgrammingViewModel(null, null, library: library);
        await vm.Library!.Loaded;
        return vm;
    }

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
        dialog.SelectCategory("finance");
        dialog.NewTagText = "money";
        dialog.AddTag();
        dialog.Protect = true;
        await dialog.SaveAsync();

        Assert.False(vm.ShowLibraryDialogHost);
        var item = Assert.Single(vm.Library.Service.List());
        Assert.Equal(("double", "Twice the input", "Finance", true), (item.Name, item.Description, item.Category, item.Locked));
        Assert.Equal(["money"], item.Tags);

        await Save(vm, "DISPLAY 3\n", "double");
        var again = (LibrarySaveDialogViewModel)vm.Library.Dialogs.Current!;
        Assert.True(again.IsLocked);
        await again.ForceAsync();
        Assert.Null(vm.Library.Dialogs.Current);
        Assert.False(vm.Library.Service.List().Single().Locked);

        await Save(vm, "DISPLAY 4\n", "double");
        var collision = (LibrarySaveDialogViewModel)vm.Library.Dialogs.Current!;
        Assert.True(collision.IsCollision);
        Assert.Equal("Save as “double_2”", collision.SaveAsLabel);
        await collision.SaveAsSuggestedAsync();
        Assert.Equal(["double", "double_2"], vm.Library.Service.List().Select(i => i.Name));
    }

    [Fact]
    public async Task A_program_with_an_error_is_not_saved()
    {
        var vm = await Create();
        vm.Listing.Text = "A + -> x\n";
        vm.SaveSequenceCommand.Execute(null);
        Assert.Null(vm.Library!.Dialogs.Current);
        Assert.Equal(1, vm.Listing.ErrorLine);
    }
}
