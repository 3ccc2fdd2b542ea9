/*
 * Tests School's Percents, Probability simulation and Geometry surfaces, each opened from the
 * School rail in a fresh School mode. Percents recalculates as entry rows are typed, with no
 * command. Probability runs draw random samples, so frequency checks use ranges around the
 * theoretical values. Geometry is driven like a user would drive it: a tool is picked, then points
 * are typed or clicked in scene coordinates. Results are then read from the object list and from
 * the inspector of a selected row.
 */
using Meldero.Desktop.Input;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.School;
using Meldero.Desktop.Controls.Geometry;
using Meldero.Desktop.Simulation;
using Meldero.Desktop.ViewModels.School.Geometry;
using Meldero.Engine.Leibniz.Geometry;
using Meldero.Desktop.ViewModels.School.Percents;
using Meldero.Desktop.ViewModels.School.ProbabilitySimulation;
using Meldero.Engine.Leibniz;
using Xunit;

namespace Meldero.Tests.Desktop;

/// <summary>School's Geometry, Probability simulation and Percents surfaces, opened from the rail.</summary>
public sealed class SchoolGeometryTests
{
    /// <summary>
    /// Each call creates its own School mode, so no surface state carries over between tests.
    /// </summary>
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
        // Compare mode is the default; 15 % of 80 is 15 × 0.8 = 12, written into the third row's
        // share.
        vm.EntryRows[0].Text = "15";
        vm.EntryRows[1].Text = "80";

        Assert.True(vm.ShowCompareBody);
        Assert.Equal("= 12", vm.EntryRows[2].Share);
        Assert.Contains(vm.WorkingRows, r => r.Value == "15 × 0.8 = 12");
    }

    [Fact]
    public void Percents_share_of_three_values_draws_the_strip_and_the_hundred_grid()
    {
        var vm = Percents();
        vm.SelectModeCommand.Execute(PercentMode.Share);
        vm.EntryRows[0].Text = "50";
        vm.EntryRows[1].Text = "30";
        // The three values add to 100, so each share equals its value and the hundred-square grid
        // splits 50/30/20.
        vm.EntryRows[2].Text = "20";

        Assert.True(vm.ShowShareBody && vm.HasGrid);
        Assert.Equal([50d, 30d, 20d], vm.ShareSegments.Select(s => s.Pct));
        Assert.Equal([50, 30, 20], vm.Grid!.Squares);
    }

    [Fact]
    public void Percents_what_if_plus_then_minus_20_percent_gives_96_from_100()
    {
        var vm = Percents();
        vm.SelectModeCommand.Execute(PercentMode.WhatIf);
        vm.EntryRows[0].Text = "100";
        vm.EntryRows[1].Text = "20";
        // +20 % takes 100 to 120, and −20 % takes 120 to 96; the last cell shows the net change of
        // −4 %.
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
        // One unreadable value is enough to show the empty text in place of the result, and that
        // row is marked as an error.
        vm.EntryRows[1].Text = "eighty";

        Assert.True(vm.ShowEmpty);
        Assert.False(vm.ShowCompareBody);
        Assert.True(vm.EntryRows[1].IsError);
        Assert.NotEmpty(vm.EmptyTitle);
    }

    [Fact]
    public void Percents_a_ratio_of_a_zero_whole_is_refused()
    {
        var vm = Percents();
        // A zero whole cannot divide, so an error body is shown instead of the empty text.
        vm.EntryRows[1].Text = "0";
        vm.EntryRows[2].Text = "12";

        Assert.True(vm.ShowErrorBody);
        Assert.False(vm.ShowEmpty);
    }

    private static SchoolProbabilitySimulationViewModel Probability() => Open<SchoolProbabilitySimulationViewModel>(SchoolSurfaceKind.ProbSim);

    /// <summary>
    /// Relative frequencies are shown as invariant-culture text, so they are parsed back with the
    /// invariant culture before range checks.
    /// </summary>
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
        // The coin's relative frequencies are random, so each only has to fall between 0.45 and
        // 0.55 around the theoretical 0.5000.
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
        vm.AddSectorCommand.Execute(null);
        vm.AddSectorCommand.Execute(null);
        (vm.Sectors[0].Name, vm.Sectors[0].Weight) = ("Red", 3);
        vm.TrialsText = "4000";
        vm.RunCommand.Execute(null);
        Assert.Equal(["0.7500", "0.2500"], vm.Rows.Select(r => r.TheoreticalText));
        Assert.InRange(Rel(vm.Rows[0]), 0.72m, 0.78m);

        vm.Kind = ExperimentKind.Bag;
        vm.AddBagItemCommand.Execute(null);
        vm.AddBagItemCommand.Execute(null);
        (vm.BagItems[0].Name, vm.BagItems[0].Count, vm.BagItems[1].Name, vm.BagItems[1].Count) = ("Red", 3, "Blue", 2);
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
        // Nine binomial bins span eight left-or-right rows, and the middle bin is C(8,4)/2⁸ =
        // 70/256. Every one of the 300 trials is kept as a ball.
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
        // The mean and standard error come from random samples of size 30, so both are checked
        // only against ranges.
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
        // The first run uses the default trial count. The run with 0 must then clear those results
        // and leave one warning notice with the engine's error code.
        vm.RunCommand.Execute(null);
        vm.TrialsText = "0";
        vm.RunCommand.Execute(null);

        Assert.False(vm.HasRun);
        Assert.Empty(vm.Rows);
        var notice = Assert.Single(vm.Notices);
        Assert.True(notice.IsWarning);
        Assert.StartsWith("E3601-SIM-EXTEND-NONPOSITIVE", notice.Body);
    }

    private static SchoolGeometryViewModel Geometry() => Open<SchoolGeometryViewModel>(SchoolSurfaceKind.Geometry);

    /// <summary>
    /// Tools are looked up across all groups by kind, and Single fails the test if a kind is
    /// missing or appears twice.
    /// </summary>
    private static void Tool(SchoolGeometryViewModel vm, GeoToolKind kind) =>
        vm.SelectToolVmCommand.Execute(vm.Groups.SelectMany(g => g.Tools).Single(t => t.Kind == kind));

    /// <summary>
    /// A click is a pointer press at the given scene point.
    /// </summary>
    private static void Click(SchoolGeometryViewModel vm, decimal x, decimal y) => vm.PointerPressed(new GeoVec2(x, y));

    /// <summary>A(0,0), B(4,0), C(0,3) typed with the Point tool, and the segment BC.</summary>
    private static SchoolGeometryViewModel Triangle()
    {
        // Typed points take the labels A, B and C in order, and the two clicks fall on B and C, so
        // the segment is BC.
        var vm = Geometry();
        Tool(vm, GeoToolKind.Point);
        foreach (var p in new[] { "0, 0", "4, 0", "0, 3" })
        {
            vm.EntryText = p;
            vm.CommitPendingEntryCommand.Execute(null);
        }
        Tool(vm, GeoToolKind.Segment);
        Click(vm, 4, 0);
        Click(vm, 0, 3);
        return vm;
    }

    private static GeoObjectRowVm Row(SchoolGeometryViewModel vm, string label) => vm.Objects.Single(o => o.Label == label);

    /// <summary>
    /// Selects the row, then reads the inspector value shown under the given field label.
    /// </summary>
    private static string Measure(SchoolGeometryViewModel vm, string label, string field)
    {
        vm.SelectObjectRowCommand.Execute(Row(vm, label));
        var value = vm.Inspector.Single(r => r.Label == field).Value;
        vm.SelectObjectRowCommand.Execute(Row(vm, label));
        return value;
    }

    [Fact]
    public void Geometry_the_segment_BC_of_A_B_C_measures_5_and_its_midpoint_is_2_1_5()
    {
        var vm = Triangle();
        Assert.Equal(["A", "B", "C", "BC"], vm.Objects.Select(o => o.Label));
        // B(4, 0) to C(0, 3) has length √(16 + 9) = 5.
        Assert.Equal("5", Measure(vm, "BC", "length"));

        Tool(vm, GeoToolKind.Midpoint);
        Click(vm, 4, 0);
        Click(vm, 0, 3);
        // The midpoint takes the next free label, D, at ((4 + 0)/2, (0 + 3)/2) = (2, 1.5).
        Assert.Equal("2", Measure(vm, "D", "x"));
        Assert.Equal("1.5", Measure(vm, "D", "y"));
    }

    [Fact]
    public void Geometry_the_circle_through_B_about_A_and_dragging_C_moves_the_measures()
    {
        var vm = Triangle();
        Tool(vm, GeoToolKind.Circle);
        Click(vm, 0, 0);
        Click(vm, 4, 0);
        // A circle about A through B has radius 4 and is listed as "circle A".
        Assert.Equal("4", Measure(vm, "circle A", "radius"));

        Tool(vm, GeoToolKind.Move);
        // Dragging C from (0, 3) to (0, 5) moves BC to √(16 + 25) = √41 ≈ 6.4031, shown to four
        // decimals.
        vm.PointerPressed(new GeoVec2(0, 3));
        vm.PointerMoved(new GeoVec2(0, 5));
        vm.PointerReleased(new GeoVec2(0, 5));
        Assert.Equal("6.4031", Measure(vm, "BC", "length"));
    }

    [Fact]
    public void Geometry_perpendicular_and_intersection_tools_build_the_foot()
    {
        var vm = Triangle();
        Tool(vm, GeoToolKind.Perpendicular);
        Click(vm, 0, 0);
        // The click at (0, 0) picks A, and (2, 1.5) lies on BC, so the perpendicular through A to
        // BC is the last object added.
        Click(vm, 2, 1.5m);
        var perpendicular = vm.Objects.Last();
        Assert.Equal("⟂ A", perpendicular.Label);

        Tool(vm, GeoToolKind.Intersection);
        Click(vm, 2, 1.5m);
        // (2, 1.5) picks BC again, and (0.96, 1.28) lies on the perpendicular, whose direction is
        // (3, 4). Their meeting point is the foot (36/25, 48/25) = (1.44, 1.92).
        Click(vm, 0.96m, 1.28m);
        Assert.Equal("1.44", Measure(vm, "D", "x"));
        Assert.Equal("1.92", Measure(vm, "D", "y"));
    }

    [Fact]
    public void Geometry_undo_redo_and_the_object_list_hide_and_delete()
    {
        var vm = Triangle();
        // The last action in Triangle is the segment BC, so undo removes it and redo brings it
        // back.
        vm.UndoCommand.Execute(null);
        Assert.DoesNotContain(vm.Objects, o => o.Label == "BC");
        vm.RedoCommand.Execute(null);
        Assert.Contains(vm.Objects, o => o.Label == "BC");

        vm.ToggleVisibilityCommand.Execute(Row(vm, "BC"));
        Assert.False(Row(vm, "BC").IsVisible);
        // BC is the scene's last object, and once hidden the display filter rejects it.
        Assert.False(vm.StructuralDisplayPassesFilter!(vm.Scene.Objects.Last()));

        vm.SelectObjectRowCommand.Execute(Row(vm, "C"));
        // BC depends on C, so deleting C removes both and leaves only A and B.
        vm.DeleteSelectedCommand.Execute(null);
        Assert.Equal(["A", "B"], vm.Objects.Select(o => o.Label));
    }

    [Fact]
    public void Geometry_training_says_AB_is_perpendicular_to_AC_with_its_reason()
    {
        var vm = Triangle();
        Tool(vm, GeoToolKind.Segment);
        Click(vm, 0, 0);
        Click(vm, 4, 0);
        Click(vm, 0, 0);
        Click(vm, 0, 3);
        // Training mode is set before the two segments are selected, and the relation check
        // compares them.
        vm.TrainingMode = true;
        vm.SelectObjectRowCommand.Execute(Row(vm, "AB"));
        vm.SelectObjectRowCommand.Execute(Row(vm, "AC"));
        vm.CheckRelationCommand.Execute(GeoRelationKind.Perpendicular);

        Assert.True(vm.RelationIsTrue);
        Assert.Equal("Yes: AB ⟂ AC", vm.RelationText);
        // AB runs along (4, 0) and AC along (0, 3), so their dot product is 0; the same pair is
        // then not parallel.
        Assert.Contains("dot product is 0", vm.RelationExplanation);

        vm.CheckRelationCommand.Execute(GeoRelationKind.Parallel);
        Assert.False(vm.RelationIsTrue);
    }

    [Fact]
    public void Geometry_a_typed_value_that_is_not_a_number_shows_the_tools_error()
    {
        var vm = Triangle();
        Tool(vm, GeoToolKind.CircleRadius);
        Click(vm, 0, 0);
        // After the center click, the tool waits for a typed radius.
        Assert.Equal(GeoEntryKind.Radius, vm.PendingEntry);
        vm.EntryText = "two";
        vm.CommitPendingEntryCommand.Execute(null);
        Assert.Contains("“two” is not a number", vm.ToolError);

        vm.EntryText = "2";
        vm.CommitPendingEntryCommand.Execute(null);
        // A valid number clears the earlier error and makes the circle about A with radius 2.
        Assert.Equal(string.Empty, vm.ToolError);
        Assert.Equal("2", Measure(vm, "circle A", "radius"));
    }
}
