/*
 * Checks the School Statistics and Distribution surfaces, each opened through the rail with a new
 * session. Lists are entered as text, and the tests read labelled result cells, test and interval
 * figures, and distribution results and plots. The expected values can be worked out by hand. The
 * last tests feed in bad input and check that errors are reported while earlier results stay.
 */
using Meldero.Desktop.Input;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.School;
using Meldero.Desktop.ViewModels.School.Distribution;
using Meldero.Desktop.ViewModels.School.Statistics;
using Xunit;

namespace Meldero.Tests.Desktop;

public sealed class SchoolStatisticsTests
{
    /// <summary>The surface as the School rail opens it.</summary>
    private static T Open<T>(SchoolSurfaceKind kind)
    {
        var school = new SchoolModeViewModel(new DesktopTapeSession(), new DisplayFormatSettings());
        school.NavigateToCommand.Execute(school.RailItems.Single(i => i.Kind == kind));
        return (T)school.ActiveSurfaceContent!;
    }

    private static SchoolStatisticsViewModel Statistics() => Open<SchoolStatisticsViewModel>(SchoolSurfaceKind.Statistics);

    private static SchoolDistributionViewModel Distribution() => Open<SchoolDistributionViewModel>(SchoolSurfaceKind.Distribution);

    /// <summary>
    /// Single throws unless exactly one cell has the label, so a renamed or doubled label fails the
    /// test.
    /// </summary>
    private static string Cell(IEnumerable<StatCell> cells, string label) => cells.Single(c => c.Label == label).Value;

    [Fact]
    public void List_calc_gives_the_one_and_two_variable_tables()
    {
        var vm = Statistics();
        // The sum 40 over 8 values gives a mean of 5; squared deviations 9, 1, 1, 1, 0, 0, 4, 16
        // sum to 32, so the population SD is √(32/8) = 2, and the median is (4 + 5) / 2 = 4.5.
        vm.Lists[0].Text = "2, 4, 4, 4, 5, 5, 7, 9";

        Assert.Equal("8", Cell(vm.Calc.OneVarCells, "n"));
        Assert.Equal("5", Cell(vm.Calc.OneVarCells, "x̄ (mean)"));
        Assert.Equal("2", Cell(vm.Calc.OneVarCells, "σₓ (pop. SD)"));
        Assert.Equal("4.5", Cell(vm.Calc.OneVarCells, "median"));
        Assert.False(vm.Calc.IsTwoVar);

        vm.Lists[1].Text = "1 2 3 4 5 6 7 8";
        // Filling a second list switches to two-variable results.
        Assert.True(vm.Calc.IsTwoVar);
        Assert.Equal("0.9274", Cell(vm.Calc.TwoVarJointCells, "r (correlation)"));
    }

    [Fact]
    public void Linear_regression_shows_coefficients_and_rsq_and_the_plots_draw()
    {
        var vm = Statistics();
        vm.Lists[0].Text = "1, 2, 3";
        vm.Lists[1].Text = "2, 4, 6.1";
        vm.SelectSectionCommand.Execute(CalcSection.Regression);

        // With x̄ = 2 and ȳ ≈ 4.0333, Sxy = 4.1 and Sxx = 2, so the slope is 2.05 and the
        // intercept 4.0333 − 4.1 ≈ −0.0667; here a is the slope and b the intercept.
        Assert.Equal("2.05", Cell(vm.RegressionCells, "a"));
        Assert.Equal("−0.0667", Cell(vm.RegressionCells, "b"));
        Assert.Equal("0.9998", Cell(vm.RegressionCells, "RSQ"));

        Assert.Equal(3, vm.Plot!.Points!.Count);
        Assert.NotNull(vm.Plot.Line);
        vm.SelectGraphTypeCommand.Execute(vm.GraphTypes.Single(g => g.Type == StatGraphType.Box));
        Assert.NotNull(vm.Plot!.Box);
        vm.SelectGraphTypeCommand.Execute(vm.GraphTypes.Single(g => g.Type == StatGraphType.Histogram));
        // The histogram's bar heights add up to the three values.
        Assert.Equal(3, vm.Plot!.Bars!.Sum(b => b.Height));
    }

    [Fact]
    public void One_sample_t_test_against_mu0_shows_t_and_p()
    {
        var vm = Statistics();
        vm.Lists[0].Text = "2, 4, 4, 4, 5, 5, 7, 9";
        // The sample SD √(32/7) ≈ 2.138 gives a standard error of 2.138 / √8 ≈ 0.7559, so against
        // the value 4 set here t = (5 − 4) / 0.7559 ≈ 1.3229.
        vm.Test.Fields[1].ValueText = "4";

        Assert.True(vm.Test.HasResult);
        Assert.Equal("1.3229", Cell(vm.Test.Figures, "t"));
        Assert.Equal("0.2275", Cell(vm.Test.Figures, "p"));
    }

    [Fact]
    public void T_interval_at_95_percent_shows_lower_point_upper_and_margin()
    {
        var vm = Statistics();
        vm.Lists[0].Text = "2, 4, 4, 4, 5, 5, 7, 9";
        vm.Interval.Fields[0].SelectedColumn = vm.Columns[0];

        Assert.Equal("95% confidence interval", vm.Interval.Heading);
        // With 7 degrees of freedom the 95% t value is about 2.3646, so the margin is 2.3646 ×
        // 0.7559 ≈ 1.7875 about the mean 5, giving 3.2125 and 6.7875.
        Assert.Equal("3.2125", Cell(vm.Interval.Figures, "lower"));
        Assert.Equal("6.7875", Cell(vm.Interval.Figures, "upper"));
        Assert.Equal("1.7875", Cell(vm.Interval.Figures, "margin"));
    }

    [Fact]
    public void Dist_tab_gives_normal_cd_inverse_and_binomial_pd()
    {
        var dist = Statistics().Dist;
        dist.Fields[0].ValueText = "1.96";
        // The standard normal lower tail at 1.96 is 0.975, and the inverse form maps 0.975 back to
        // 1.96.
        Assert.Equal("0.975", dist.ResultText);
        Assert.NotNull(dist.Plot!.Shade);

        dist.SelectForm(DistForm.Inverse);
        dist.Fields[0].ValueText = "0.975";
        Assert.Equal("1.96", dist.ResultText);

        dist.SelectDistributionCommand.Execute(dist.Distributions.Single(d => d.Spec.Key == "binom"));
        dist.SelectForm(DistForm.Pd);
        dist.Fields[0].ValueText = "5";
        // 0.2461 matches C(10,5) / 2¹⁰ = 252 / 1024, the chance of 5 successes in 10 trials at p =
        // 0.5.
        Assert.Equal("0.2461", dist.ResultText);
        Assert.NotNull(dist.Plot!.Bars);
    }

    [Fact]
    public void Distribution_surface_gives_normal_cd_with_area_inverse_and_binomial_pd()
    {
        var vm = Distribution();
        vm.Inputs[0].ValueText = "1.96";
        Assert.True(vm.ShowResultCard);
        Assert.Equal("0.975", vm.ResultText);
        Assert.True(vm.ShowArea);
        // The shaded lower-tail area starts at −4 on the plot.
        Assert.Equal((double)-4, vm.Plot!.Shade!.Value.From);

        vm.SelectFormCommand.Execute(DistForm.Inverse);
        vm.Inputs[0].ValueText = "0.975";
        Assert.Equal("1.96", vm.ResultText);

        var binomial = vm.Groups.SelectMany(g => g.Items).Single(i => i.Definition.Key == "binom");
        vm.SelectDistributionCommand.Execute(binomial);
        vm.SelectFormCommand.Execute(DistForm.Pd);
        // With 10 trials the chance of exactly 5 gives the same 0.2461 as the Dist tab.
        vm.Parameters[0].ValueText = "10";
        vm.Inputs[0].ValueText = "5";
        Assert.Equal("0.2461", vm.ResultText);
    }

    [Fact]
    public void Distribution_list_mode_gives_the_results_table()
    {
        var vm = Distribution();
        vm.SelectModeCommand.Execute(DistInputMode.List);
        // List mode shows a ghost result until a list is entered.
        Assert.True(vm.ResultIsGhost);

        vm.ListInput = "0\n1.96\n-1.96";
        Assert.True(vm.ShowResultTable);
        // Each input line gets its own result row, in order.
        Assert.Equal(new[] { "0.5", "0.975", "0.025" }, vm.ListRows.Select(r => r.Result));
    }

    [Fact]
    public void Sigma_zero_shows_the_error_card()
    {
        var vm = Distribution();
        // Parameters[1] is the σ parameter, as the error text σ = 0 shows.
        vm.Parameters[1].ValueText = "0";

        Assert.True(vm.HasError);
        Assert.False(vm.ShowResultCard);
        Assert.Contains("σ = 0", vm.ErrorBadValue);
        Assert.False(string.IsNullOrEmpty(vm.ErrorMessage));
    }

    [Fact]
    public void A_slip_in_a_list_or_a_field_is_reported_and_the_last_values_stay()
    {
        var vm = Statistics();
        vm.Lists[0].Text = "1, 2, 3";
        vm.Lists[0].Text = "1, 2, x";
        Assert.NotNull(vm.Lists[0].Error);
        // A bad entry leaves the last good list in force, so n stays 3.
        Assert.Equal("3", Cell(vm.Calc.OneVarCells, "n"));

        var dist = Distribution();
        dist.Inputs[0].ValueText = "abc";
        // An input that does not parse is highlighted and puts the surface in its error state.
        Assert.True(dist.Inputs[0].Highlight);
        Assert.True(dist.HasError);
    }

    [Fact]
    public void A_t_test_on_too_few_values_shows_the_engines_error()
    {
        var vm = Statistics();
        vm.Lists[0].Text = "5";

        Assert.False(vm.Test.HasResult);
        // One value is too few for a t-test; the engine's error text passes through and no figures
        // show.
        Assert.Contains("needs at least 2 values", vm.Test.ErrorCode);
        Assert.Empty(vm.Test.Figures);
    }
}
