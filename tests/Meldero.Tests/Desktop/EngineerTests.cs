using Meldero.Desktop.Input;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels.Engineer;
using Xunit;

namespace Meldero.Tests.Desktop;

public sealed class EngineerTests
{
    /// <summary>The Engineer mode as App's factory makes it.</summary>
    private static (EngineerViewModel Shell, DesktopTapeSession Session) Create()
    {
        var session = new DesktopTapeSession();
        return (new EngineerViewModel(session, new DisplayFormatSettings()), session);
    }

    /// <summary>Presses keys of the Engineer keypad by their ids.</summary>
    private static void Press(EngineerCalculateViewModel vm, params string[] ids)
    {
        foreach (var id in ids)
            vm.Machine.Execute(vm.SciKeys.Concat(vm.NumKeys).First(k => k.Id == id).Command);
    }

    private static string Result(EngineerCalculateViewModel vm) => string.Concat(vm.Display.ResultRuns.Select(r => r.Text));

    [Fact]
    public void Sine_in_degrees_and_nCr_from_the_keypad_reach_history_and_tape()
    {
        var (shell, session) = Create();
        var vm = shell.Calculate;
        Press(vm, "sin", "d3", "d0", "exe");
        Assert.Equal("0.5", Result(vm));
        Press(vm, "d5", "ncr", "d2", "exe");
        Assert.Equal("10", Result(vm));
        Assert.Equal(new[] { "sin(30)", "nCr(5,2)" }, vm.History.Select(h => h.Expression));
        Assert.Equal(new[] { "0.5", "10" }, shell.DockedTape.Rows.Select(r => r.Value));
        Assert.Equal(2, session.Tape.Entries.Count);
    }

    [Fact]
    public void Eng_shows_engineering_notation_and_SD_shows_one_third_exactly()
    {
        var vm = Create().Shell.Calculate;
        vm.Machine.Input = "12500";
        Press(vm, "exe", "eng");
        Assert.Equal("12.5×10^3", vm.Display.ResultRuns.Count == 2 ? vm.Display.ResultRuns[0].Text + "^" + vm.Display.ResultRuns[1].Text : Result(vm));
        Press(vm, "eng", "d1", "div", "d3", "exe");
        Assert.StartsWith("0.333", Result(vm));
        Press(vm, "sd");
        Assert.Equal("1/3", Result(vm));
    }

    [Fact]
    public void Ans_stored_as_C_is_used_in_a_later_line_and_a_history_line_recalls()
    {
        var vm = Create().Shell.Calculate;
        vm.Machine.Input = "6*7";
        Press(vm, "exe");
        vm.AssignVariableCommand.Execute(null);
        Assert.Equal("C", Assert.Single(vm.VariableRows).Name);
        vm.Machine.Input = "C+1";
        Press(vm, "exe");
        Assert.Equal("43", Result(vm));

        vm.RecallHistoryCommand.Execute(vm.History[0]);
        Assert.Equal("6*7", vm.Machine.Input);
    }

    [Fact]
    public void Division_by_zero_shows_the_error_and_keeps_the_line()
    {
        var vm = Create().Shell.Calculate;
        Press(vm, "d1", "div", "d0", "exe");
        Assert.True(vm.Display.HasError);
        Assert.False(string.IsNullOrEmpty(vm.Display.ErrorText));
        Assert.Equal("1/0", vm.Machine.Input);
        Assert.Empty(vm.History);
    }

    [Fact]
    public void Constants_search_light_and_insert_c_into_the_calculator()
    {
        var (shell, _) = Create();
        shell.Select(EngineerSurfaceKind.Const);
        var constants = Assert.IsType<EngineerConstantsViewModel>(shell.ActiveSurface);
        constants.SearchText = "light";
        var card = constants.Constants.First();
        constants.InsertCommand.Execute(card);
        Assert.Equal(EngineerSurfaceKind.Calculate, shell.ActiveKind);
        Assert.Equal(card.InsertToken, shell.Calculate.Machine.Input);
    }

    private static MatrixOperation Op(EngineerMatrixViewModel vm, string function) =>
        vm.PropertyCards.Concat(vm.TransformCards).Concat(vm.SolutionCards).Concat(vm.DecompositionCards).Concat(vm.SpectralCards)
            .First(o => o.Function == function);

    [Fact]
    public void Matrix_operations_on_A_and_B_give_cards_and_a_result_is_adopted_as_A()
    {
        var (shell, _) = Create();
        shell.Select(EngineerSurfaceKind.Matrix);
        var vm = Assert.IsType<EngineerMatrixViewModel>(shell.ActiveSurface);
        Assert.Equal(new[] { "1", "2", "3", "4" }, vm.MatrixA.Cells.Select(c => c.Text));
        vm.SeedIdentityCommand.Execute(vm.MatrixB);

        vm.RunOperationCommand.Execute(Op(vm, "matrix_mul"));
        Assert.Equal(new[] { new[] { "1", "2" }, new[] { "3", "4" } }, vm.Results[0].MatrixCells);
        vm.RunOperationCommand.Execute(Op(vm, "det"));
        Assert.Equal("−2", vm.Results[0].ScalarValue);
        vm.RunOperationCommand.Execute(Op(vm, "inverse"));
        Assert.Equal(new[] { new[] { "−2", "1" }, new[] { "1.5", "−0.5" } }, vm.Results[0].MatrixCells);
        vm.RunOperationCommand.Execute(Op(vm, "rref"));
        Assert.Equal(new[] { new[] { "1", "0" }, new[] { "0", "1" } }, vm.Results[0].MatrixCells);
        vm.RunOperationCommand.Execute(Op(vm, "transpose"));
        Assert.Equal(new[] { new[] { "1", "3" }, new[] { "2", "4" } }, vm.Results[0].MatrixCells);
        vm.RunOperationCommand.Execute(Op(vm, "eigenvalues"));
        Assert.Contains("5.372281323", vm.Results[0].ScalarValue);
        Assert.True(vm.Results[0].IsNewest && !vm.Results[1].IsNewest);

        vm.UseAsACommand.Execute(vm.Results[1]);
        Assert.Equal(new[] { "1", "3", "2", "4" }, vm.MatrixA.Cells.Select(c => c.Text));
    }

    [Fact]
    public void Matrix_inverse_of_a_singular_matrix_shows_its_error_and_no_card()
    {
        var vm = new EngineerMatrixViewModel();
        vm.SeedKMatrixCommand.Execute(vm.MatrixA);
        vm.RunOperationCommand.Execute(Op(vm, "inverse"));
        Assert.Contains("SINGULAR", vm.ActionTraceText);
        Assert.Empty(vm.Results);
        Assert.False(Op(vm, "hessenberg").IsEnabled);
    }

    private static T Open<T>(EngineerSurfaceKind kind)
    {
        var (shell, _) = Create();
        shell.Select(kind);
        return Assert.IsType<T>(shell.ActiveSurface);
    }

    [Fact]
    public void Vector_dot_cross_magnitude_and_angle_of_A_and_B()
    {
        var vm = Open<EngineerVectorViewModel>(EngineerSurfaceKind.Vector);
        VectorOperation Op(string f) => vm.ScalarOperations.Concat(vm.VectorOperations).First(o => o.Function == f);
        vm.RunOperationCommand.Execute(Op("dot"));
        Assert.Equal("32", vm.Results[0].ScalarValue);
        vm.RunOperationCommand.Execute(Op("cross"));
        Assert.Equal(new[] { "−3", "6", "−3" }, vm.Results[0].ColumnCells.Select(c => c[0]));
        vm.RunOperationCommand.Execute(Op("mag"));
        Assert.StartsWith("3.741657", vm.Results[0].ScalarValue);
        vm.RunOperationCommand.Execute(Op("angle_between"));
        Assert.StartsWith("12.933", vm.Results[0].ScalarValue);

        // The cross product needs three dimensions.
        vm.RemoveDimensionCommand.Execute(null);
        vm.RunOperationCommand.Execute(Op("cross"));
        Assert.Contains("dimension 3", vm.Status);
        Assert.Equal(4, vm.Results.Count);
    }

    [Fact]
    public void Units_convert_km_to_m_and_fahrenheit_to_celsius_and_swap()
    {
        var vm = Open<EngineerUnitsViewModel>(EngineerSurfaceKind.Units);
        vm.SelectCategoryCommand.Execute(vm.Categories.First(c => c.Name == "Length"));
        vm.FromUnit = vm.FromUnits.First(u => u.Symbol == "km");
        vm.ToUnit = vm.ToUnits.First(u => u.Symbol == "m");
        vm.FromText = "5";
        Assert.Equal("5000", vm.ToText);
        Assert.Contains(vm.CommonUnits, e => e.Unit == "m" && e.Value == "5000");

        vm.SelectCategoryCommand.Execute(vm.Categories.First(c => c.Name == "Temperature"));
        vm.FromUnit = vm.FromUnits.First(u => u.Symbol == "°F");
        vm.ToUnit = vm.ToUnits.First(u => u.Symbol == "°C");
        vm.FromText = "100";
        Assert.StartsWith("37.77", vm.ToText);
        vm.SwapCommand.Execute(null);
        Assert.Equal("°C", vm.FromUnit!.Symbol);
        Assert.Equal("212", vm.ToText);
    }

    [Fact]
    public void Numeric_newton_solves_the_cubic_from_two_with_its_trace()
    {
        var vm = Open<EngineerNumericViewModel>(EngineerSurfaceKind.Numeric);
        vm.Equation = "x³ − 2x − 5 = 0";
        vm.InitialGuess = "2";
        vm.SolveCommand.Execute(null);
        Assert.True(vm.HasResult, vm.Status);
        Assert.StartsWith("x = 2.0945514", vm.RootText);
        Assert.Equal("2", vm.Trace[0].X);
        Assert.True(vm.Trace[^1].IsConverged);

        vm.Equation = "x + y = 1";
        vm.SolveCommand.Execute(null);
        Assert.False(vm.HasResult);
        Assert.False(string.IsNullOrEmpty(vm.Status));
    }
}
