using Meldero.Desktop.Input;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.School;
using Meldero.Desktop.ViewModels.School.Percents;
using Meldero.Engine.Leibniz;
using Xunit;

namespace Meldero.Tests.Desktop;

/// <summary>School's Geometry, Probability simulation and Percents surfaces, opened from the rail.</summary>
public sealed class SchoolGeometryTests
{
    private static T Open<T>(SchoolSurfaceKind kind)
    {
        var school = new SchoolModeViewModel(new DesktopTapeSession(), new DisplayFormatSettings());
        school.NavigateToCommand.Execute(school.RailItems.Single(i => i.Kind == kind));
        return Assert.IsType<T>(school.ActiveSurfaceContent);
    }

    private static SchoolPercentsViewModel Percents() => Open<SchoolPercentsViewModel>(SchoolSurfaceKind.Percents);

    [Fact]
    public void Percents_compare_gives_15_percent_of_80_as_12_with_its_working()
    {
        var vm = Percents();
        Assert.True(vm.IsCompare);
        vm.EntryRows[0].Text = "15";
        vm.EntryRows[1].Text = "80";

        Assert.True(vm.ShowCompareBody);
        Assert.Equal("= 12", vm.EntryRows[2].Share);
        Assert.Equal("12", vm.CompareGroupTotal!.Digits[1].D);
        Assert.Contains(vm.WorkingRows, r => r.Value == "15 × 0.8 = 12");
    }

    [Fact]
    public void Percents_share_of_three_values_draws_the_strip_and_the_hundred_grid()
    {
        var vm = Percents();
        vm.SelectModeCommand.Execute(PercentMode.Share);
        vm.EntryRows[0].Text = "50";
        vm.EntryRows[1].Text = "30";
        vm.EntryRows[2].Text = "20";

        Assert.True(vm.ShowShareBody && vm.HasGrid);
        Assert.Equal([50d, 30d, 20d], vm.ShareSegments.Select(s => s.Pct));
        Assert.Equal([50, 30, 20], vm.Grid!.Squares);
        Assert.Equal(100, ((IReadOnlyList<PercentCell>)PercentConverters.GridCells.Convert(vm.Grid, typeof(object), null, null!)!).Count);
    }

    [Fact]
    public void Percents_what_if_plus_then_minus_20_percent_gives_96_from_100()
    {
        var vm = Percents();
        vm.SelectModeCommand.Execute(PercentMode.WhatIf);
        vm.EntryRows[0].Text = "100";
        vm.EntryRows[1].Text = "20";
        vm.EntryRows[2].Text = "−20";

        Assert.True(vm.ShowWhatIfBody);
        Assert.Equal("96", vm.WhatIfCells[2].Val);
        Assert.Equal("−4 %", vm.WhatIfCells[3].Val);
    }

    [Fact]
    public void Percents_with_an_empty_or_wrong_value_show_the_empty_text()
    {
        var vm = Percents();
        vm.EntryRows[0].Text = "15";
        vm.EntryRows[1].Text = "eighty";

        Assert.True(vm.ShowEmpty);
        Assert.False(vm.ShowCompareBody);
        Assert.True(vm.EntryRows[1].IsError);
        Assert.NotEmpty(vm.EmptyTitle);
    }

    [Fact]
    public void Percents_a_ratio_of_a_zero_whole_is_refused()
    {
        Assert.Null(PercentSay.Ratio(12, 0));
        var vm = Percents();
        vm.EntryRows[1].Text = "0";
        vm.EntryRows[2].Text = "12";

        Assert.True(vm.ShowErrorBody);
        Assert.False(vm.ShowEmpty);
    }
}
