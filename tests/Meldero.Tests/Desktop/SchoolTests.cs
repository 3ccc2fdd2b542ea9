using Meldero.Desktop.Input;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.School;
using Xunit;

namespace Meldero.Tests.Desktop;

public sealed class SchoolTests
{
    private static SchoolModeViewModel StartSchool() => new(new DesktopTapeSession(), new DisplayFormatSettings());

    [Fact]
    public void Starts_on_Home_whose_tools_grid_opens_each_surface_and_placeholders_say_so()
    {
        var school = StartSchool();

        var home = Assert.IsType<SchoolHomeViewModel>(school.ActiveSurfaceContent);
        Assert.True(school.RailItems[0].IsActive);
        Assert.Equal(school.RailItems.Skip(1), home.Tools);

        var percents = home.Tools.Single(t => t.Kind == SchoolSurfaceKind.Percents);
        home.OpenCommand.Execute(percents);
        Assert.True(percents.IsActive);
        Assert.False(school.RailItems[0].IsActive);

        var python = school.RailFooterItems.Single(t => t.Kind == SchoolSurfaceKind.Python);
        school.NavigateToCommand.Execute(python);
        var placeholder = Assert.IsType<SchoolSurfacePlaceholderViewModel>(school.ActiveSurfaceContent);
        Assert.Equal("Python", placeholder.Title);
        Assert.Contains("Python", placeholder.Note);

        // A surface is made once: Home comes back as it was.
        school.NavigateToCommand.Execute(school.RailItems[0]);
        Assert.Same(home, school.ActiveSurfaceContent);
    }
}
