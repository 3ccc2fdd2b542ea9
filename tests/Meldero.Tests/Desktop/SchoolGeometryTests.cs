using Meldero.Desktop.Input;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.School;
using Meldero.Desktop.Simulation;
using Meldero.Desktop.ViewModels.School.Percents;
using Meldero.Desktop.ViewModels.School.ProbabilitySimulation;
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

    private static SchoolProbabilitySimulationViewModel Probability() => Open<SchoolProbabilitySimulationViewModel>(SchoolSurfaceKind.ProbSim);

    private static decimal Rel(ProbComparisonRowVm row) => decimal.Parse(row.RelativeFrequencyText, System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void Probability_a_coin_1000_times_shows_frequencies_near_one_half_against_theory()
    {
        var vm = Probability();
        vm.TrialsText = "1000";
        vm.RunCommand.Execute(null);

        Assert.True(vm.ShowBars);
        Assert.Equal(["T", "H"], vm.Rows.Select(r => r.Label));
        Assert.Equal(1000, vm.Rows.Sum(r => r.Count));
        Assert.All(vm.Rows, r => Assert.InRange(Rel(r), 0.45m, 0.55m));
        Assert.All(vm.Rows, r => Assert.Equal("0.5000", r.TheoreticalText));
        Assert.All(vm.Rows, r => Assert.False(r.DeltaIsNull));
        Assert.Contains(vm.Working, w => w.Op == "P(H)" && w.Value == "1/2");
    }

    [Fact]
    public void Probability_a_weighted_spinner_and_a_bag_follow_their_theory()
    {
        var vm = Probability();
        vm.Kind = ExperimentKind.Spinner;
        vm.TrialsText = "4000";
        vm.RunCommand.Execute(null);
        Assert.Equal(["0.7500", "0.2500"], vm.Rows.Select(r => r.TheoreticalText));
        Assert.InRange(Rel(vm.Rows[0]), 0.72m, 0.78m);

        vm.Kind = ExperimentKind.Bag;
        vm.RunCommand.Execute(null);
        Assert.Equal(["Red", "Blue"], vm.Rows.Select(r => r.Label));
        Assert.Equal(["0.6000", "0.4000"], vm.Rows.Select(r => r.TheoreticalText));
        Assert.InRange(Rel(vm.Rows[0]), 0.57m, 0.63m);
    }

    [Fact]
    public void Probability_the_galton_board_drops_its_balls_into_binomial_slots()
    {
        var vm = Probability();
        vm.Kind = ExperimentKind.Galton;
        vm.TrialsText = "300";
        vm.RunCommand.Execute(null);

        Assert.True(vm.ShowGalton);
        Assert.Equal(300, vm.Galton!.Balls.Count);
        Assert.Equal(9, vm.Galton.BinomialBins.Count);
        Assert.Equal(70.0 / 256, vm.Galton.BinomialBins[4], 6);
    }

    [Fact]
    public void Probability_sampling_with_n_30_shows_the_histogram_mean_and_standard_error()
    {
        var vm = Probability();
        vm.SelectSurfaceModeCommand.Execute(ProbSurfaceMode.Sampling);
        vm.SampleSizeText = "30";
        vm.RunSamplingCommand.Execute(null);

        Assert.True(vm.HasClt);
        Assert.NotEmpty(vm.CltBars);
        Assert.InRange(vm.Clt!.Mean, 3.4, 3.6);
        Assert.InRange(vm.Clt.StandardError, 0.27, 0.36);
    }

    [Fact]
    public void Probability_zero_trials_are_refused_as_the_engine_says()
    {
        var vm = Probability();
        vm.TrialsText = "0";
        vm.RunCommand.Execute(null);

        Assert.False(vm.HasRun);
        var notice = Assert.Single(vm.Notices);
        Assert.True(notice.IsWarning);
        Assert.StartsWith("E3601-SIM-EXTEND-NONPOSITIVE", notice.Body);
    }
}
