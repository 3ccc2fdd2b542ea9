/*
 * Drives the Engineer mode's view models without a window. Each case builds a fresh shell over its
 * own tape session, switches surfaces with Select or Surface, and reads answers back from display
 * runs, history, tape rows, result cards and status text. Keypad input goes through the machine's
 * Execute just as clicks would, so input builds up until the "exe" key evaluates it. CAS notebook
 * and recovery cases write to unique temp paths and remove them in finally blocks.
 */
using Meldero.Desktop.Input;
using Meldero.Engine.Leibniz.Cas.Operations;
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
        // Each id is looked up across the scientific keys and then the numeric keys, and its
        // command is executed; First throws when no key has the id, so a misspelt id fails loudly
        // instead of being skipped.
        foreach (var id in ids)
            vm.Machine.Execute(vm.SciKeys.Concat(vm.NumKeys).First(k => k.Id == id).Command);
    }

    /// <summary>
    /// Concatenates every result run, so a result the display splits into several runs reads as one
    /// string.
    /// </summary>
    private static string Result(EngineerCalculateViewModel vm) => string.Concat(vm.Display.ResultRuns.Select(r => r.Text));

    [Fact]
    public void Sine_in_degrees_and_nCr_from_the_keypad_reach_history_and_tape()
    {
        var (shell, _) = Create();
        var vm = shell.Calculate;
        // This builds sin(30); the expected 0.5 shows the angle is taken in degrees.
        Press(vm, "sin", "d3", "d0", "exe");
        Assert.Equal("0.5", Result(vm));
        Press(vm, "d5", "ncr", "d2", "exe");
        Assert.Equal("10", Result(vm));
        // History keeps lines in entry order, and the keypad's nCr is recorded in function form as
        // nCr(5,2).
        Assert.Equal(new[] { "sin(30)", "nCr(5,2)" }, vm.History.Select(h => h.Expression));
        // The docked tape receives the same two answers, in the same order, from the shared
        // session.
        Assert.Equal(new[] { "0.5", "10" }, shell.DockedTape.Rows.Select(r => r.Value));
    }

    [Fact]
    public void Eng_shows_engineering_notation_and_SD_shows_one_third_exactly()
    {
        var vm = Create().Shell.Calculate;
        vm.Machine.Input = "12500";
        Press(vm, "exe", "eng");
        // If the engineering form comes back as two runs, they are rejoined with "^", so both the
        // split and the single-run form compare against 12.5×10^3.
        Assert.Equal("12.5×10^3", vm.Display.ResultRuns.Count == 2 ? vm.Display.ResultRuns[0].Text + "^" + vm.Display.ResultRuns[1].Text : Result(vm));
        // The second "eng" turns engineering display off before 1÷3 is entered; "sd" then shows
        // that same answer as the exact fraction 1/3.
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
        // Assigning stores the last answer, 42, in a variable; in a fresh session the single row
        // it creates is named C.
        vm.AssignVariableCommand.Execute(null);
        Assert.Equal("C", Assert.Single(vm.VariableRows).Name);
        vm.Machine.Input = "C+1";
        Press(vm, "exe");
        // C+1 = 43 confirms that C holds the 42 from 6*7.
        Assert.Equal("43", Result(vm));

        // Recalling the first history entry puts its expression back into the input line,
        // replacing "C+1".
        vm.RecallHistoryCommand.Execute(vm.History[0]);
        Assert.Equal("6*7", vm.Machine.Input);
    }

    [Fact]
    public void Division_by_zero_shows_the_error_and_keeps_the_line()
    {
        var vm = Create().Shell.Calculate;
        Press(vm, "d1", "div", "d0", "exe");
        // A failing line keeps its input as typed so it can be corrected, and it adds nothing to
        // history.
        Assert.True(vm.Display.HasError);
        Assert.False(string.IsNullOrEmpty(vm.Display.ErrorText));
        Assert.Equal("1/0", vm.Machine.Input);
        Assert.Empty(vm.History);
    }

    [Fact]
    public void Integrate_line_is_answered_by_the_tape_session()
    {
        var (shell, session) = Create();
        // No key types this syntax, so the line is set directly; the answer is read from the
        // session's last tape entry. It is rounded to 10 places because ∫₀³ x² dx = 9 may carry
        // floating error.
        shell.Calculate.Machine.Input = "integrate(x^2, 0, 3)";
        Press(shell.Calculate, "exe");
        Assert.Equal(9m, decimal.Round(session.Tape.Entries[^1].Value!.Value.AsDecimal, 10));
    }

    [Fact]
    public void Pi_and_e_keys_and_the_e_card_give_their_values()
    {
        var (shell, _) = Create();
        Press(shell.Calculate, "d2", "mul", "pi", "exe");
        // 2π = 6.28318530717958…; only a prefix is checked, so digits past the display precision
        // do not matter.
        Assert.StartsWith("6.283185307179", Result(shell.Calculate));
        Press(shell.Calculate, "e", "pow", "d2", "exe");
        // e² is compared in full, which also fixes how many digits the display shows.
        Assert.Equal("7.38905609893065", Result(shell.Calculate));
        shell.Select(EngineerSurfaceKind.Const);
        var constants = Assert.IsType<EngineerConstantsViewModel>(shell.ActiveSurface);
        // Inserting the card puts the euler_e token into the calculator's input, so "exe"
        // evaluates Euler's number.
        constants.InsertCommand.Execute(constants.Constants.First(c => c.InsertToken == "euler_e"));
        Press(shell.Calculate, "exe");
        Assert.StartsWith("2.718281828459", Result(shell.Calculate));
    }

    [Fact]
    public void Sigma_sums_over_whole_numbers_and_refuses_a_fractional_bound()
    {
        var vm = Create().Shell.Calculate;
        Press(vm, "sigma");
        // The appended text completes the call that the sigma key opened, giving the sum of x² for
        // x = 1..4: 1+4+9+16 = 30.
        vm.Machine.Input += "x^2, 1, 4)";
        Press(vm, "exe");
        Assert.Equal("30", Result(vm));
        // A lower bound above the upper bound is an empty sum, 0, and not an error.
        vm.Machine.Input = "sum(x, 5, 1)";
        Press(vm, "exe");
        Assert.Equal("0", Result(vm));
        // A non-integer bound is refused with an error text that begins with the code E3006.
        vm.Machine.Input = "sum(x, 1, 2.5)";
        Press(vm, "exe");
        Assert.StartsWith("E3006", vm.Display.ErrorText);
    }

    [Fact]
    public void Keys_write_at_the_caret_that_left_moves()
    {
        var vm = Create().Shell.Calculate;
        // After "1+2", the key with id d4.nav moves the caret one place left, so "9" lands before
        // the "2": 1+92 = 93.
        Press(vm, "d1", "add", "d2", "d4.nav", "d9", "exe");
        Assert.Equal("93", Result(vm));
    }

    [Fact]
    public void Constants_search_light_and_insert_c_into_the_calculator()
    {
        var (shell, _) = Create();
        shell.Select(EngineerSurfaceKind.Const);
        var constants = Assert.IsType<EngineerConstantsViewModel>(shell.ActiveSurface);
        // Searching narrows the cards. Inserting the first match switches back to Calculate with
        // the card's token as the whole input, and its value is shown with thousands separators.
        constants.SearchText = "light";
        var card = constants.Constants.First();
        constants.InsertCommand.Execute(card);
        Assert.Equal(EngineerSurfaceKind.Calculate, shell.ActiveKind);
        Assert.Equal(card.InsertToken, shell.Calculate.Machine.Input);
        Press(shell.Calculate, "exe");
        Assert.Equal("299,792,458", Result(shell.Calculate));
    }

    /// <summary>
    /// Searches the five card groups in order and returns the first operation with this function
    /// name; a name no card has throws.
    /// </summary>
    private static MatrixOperation Op(EngineerMatrixViewModel vm, string function) =>
        vm.PropertyCards.Concat(vm.TransformCards).Concat(vm.SolutionCards).Concat(vm.DecompositionCards).Concat(vm.SpectralCards)
            .First(o => o.Function == function);

    [Fact]
    public void Matrix_operations_on_A_and_B_give_cards_and_a_result_is_adopted_as_A()
    {
        var (shell, _) = Create();
        shell.Select(EngineerSurfaceKind.Matrix);
        var vm = Assert.IsType<EngineerMatrixViewModel>(shell.ActiveSurface);
        // Fill receives row and column indexes; r*2+c+1 fills a 2×2 A as [[1,2],[3,4]]. With B
        // seeded to the identity, A·B returns A unchanged.
        vm.MatrixA.Fill((r, c) => (r * 2 + c + 1).ToString());
        vm.SeedIdentityCommand.Execute(vm.MatrixB);

        vm.RunOperationCommand.Execute(Op(vm, "matrix_mul"));
        Assert.Equal(new[] { new[] { "1", "2" }, new[] { "3", "4" } }, vm.Results[0].MatrixCells);
        vm.RunOperationCommand.Execute(Op(vm, "det"));
        // det = 1·4 − 2·3 = −2. Result cards show the Unicode minus "−", while matrix cells
        // adopted later hold ASCII "-".
        Assert.Equal("−2", vm.Results[0].ScalarValue);
        vm.RunOperationCommand.Execute(Op(vm, "inverse"));
        // The inverse is (1/−2)·[[4,−2],[−3,1]] = [[−2,1],[1.5,−0.5]].
        Assert.Equal(new[] { new[] { "−2", "1" }, new[] { "1.5", "−0.5" } }, vm.Results[0].MatrixCells);
        vm.RunOperationCommand.Execute(Op(vm, "eigenvalues"));
        // The eigenvalues are (5 ± √33)/2, about 5.3723 and −0.3723; only the larger one's digits
        // are looked for in the scalar text.
        Assert.Contains("5.372281323", vm.Results[0].ScalarValue);
        // Results is newest-first: the latest card sits at index 0 and only it is flagged newest.
        Assert.True(vm.Results[0].IsNewest && !vm.Results[1].IsNewest);

        // Results[1] is the inverse card, one behind the eigenvalues; adopting it rewrites A's
        // cells as plain text with ASCII minus.
        vm.UseAsACommand.Execute(vm.Results[1]);
        Assert.Equal(new[] { "-2", "1", "1.5", "-0.5" }, vm.MatrixA.Cells.Select(c => c.Text));
    }

    [Fact]
    public void Matrix_inverse_of_a_singular_matrix_shows_its_error_and_no_card()
    {
        // Built without a shell. With the K matrix seeded on A the inverse fails: the trace text
        // carries SINGULAR, no card is added, and the hessenberg card is disabled for this A.
        var vm = new EngineerMatrixViewModel();
        vm.SeedKMatrixCommand.Execute(vm.MatrixA);
        vm.RunOperationCommand.Execute(Op(vm, "inverse"));
        Assert.Contains("SINGULAR", vm.ActionTraceText);
        Assert.Empty(vm.Results);
        Assert.False(Op(vm, "hessenberg").IsEnabled);
    }

    /// <summary>
    /// Builds a fresh shell, selects the surface and casts the active surface; the IsType check
    /// fails if that kind shows a different view model type.
    /// </summary>
    private static T Open<T>(EngineerSurfaceKind kind)
    {
        var (shell, _) = Create();
        shell.Select(kind);
        return Assert.IsType<T>(shell.ActiveSurface);
    }

    [Fact]
    public void Vector_dot_and_cross_of_A_and_B()
    {
        var vm = Open<EngineerVectorViewModel>(EngineerSurfaceKind.Vector);
        // This local Op shadows the matrix helper and searches scalar operations first, then
        // vector operations.
        VectorOperation Op(string f) => vm.ScalarOperations.Concat(vm.VectorOperations).First(o => o.Function == f);
        for (var i = 0; i < 3; i++)
            (vm.Vectors[0].Components[i].Text, vm.Vectors[1].Components[i].Text) = ($"{i + 1}", $"{i + 4}");
        vm.RunOperationCommand.Execute(Op("dot"));
        // dot = 1·4 + 2·5 + 3·6 = 32.
        Assert.Equal("32", vm.Results[0].ScalarValue);
        vm.RunOperationCommand.Execute(Op("cross"));
        // cross = (2·6−3·5, 3·4−1·6, 1·5−2·4) = (−3, 6, −3). ColumnCells holds one row per
        // component, so c[0] takes each row's value.
        Assert.Equal(new[] { "−3", "6", "−3" }, vm.Results[0].ColumnCells.Select(c => c[0]));

        // The cross product needs three dimensions.
        vm.RemoveDimensionCommand.Execute(null);
        vm.RunOperationCommand.Execute(Op("cross"));
        // With two dimensions, cross reports the problem in Status and adds no card, so Results
        // stays at 2.
        Assert.Contains("dimension 3", vm.Status);
        Assert.Equal(2, vm.Results.Count);
    }

    [Fact]
    public void Units_convert_km_to_m_and_fahrenheit_to_celsius_and_swap()
    {
        var vm = Open<EngineerUnitsViewModel>(EngineerSurfaceKind.Units);
        // Selecting a category refreshes FromUnits and ToUnits, so units are picked only after the
        // category.
        vm.SelectCategoryCommand.Execute(vm.Categories.First(c => c.Name == "Length"));
        vm.FromUnit = vm.FromUnits.First(u => u.Symbol == "km");
        vm.ToUnit = vm.ToUnits.First(u => u.Symbol == "m");
        // Setting FromText converts straight away: 5 km = 5000 m. CommonUnits lists the same value
        // for m.
        vm.FromText = "5";
        Assert.Equal("5000", vm.ToText);
        Assert.Contains(vm.CommonUnits, e => e.Unit == "m" && e.Value == "5000");

        vm.SelectCategoryCommand.Execute(vm.Categories.First(c => c.Name == "Temperature"));
        vm.FromUnit = vm.FromUnits.First(u => u.Symbol == "°F");
        vm.ToUnit = vm.ToUnits.First(u => u.Symbol == "°C");
        // (100 − 32) × 5/9 = 37.777…
        vm.FromText = "100";
        Assert.StartsWith("37.77", vm.ToText);
        // Swap exchanges the units and reconverts the same 100, now as °C, giving 212 °F. The
        // swapped units must also be instances present in the new unit lists.
        vm.SwapCommand.Execute(null);
        Assert.Equal("°C", vm.FromUnit!.Symbol);
        Assert.Contains(vm.FromUnit, vm.FromUnits);
        Assert.Contains(vm.ToUnit!, vm.ToUnits);
        Assert.Equal("212", vm.ToText);
    }

    [Fact]
    public void Numeric_newton_solves_the_cubic_from_two_with_its_trace()
    {
        var vm = Open<EngineerNumericViewModel>(EngineerSurfaceKind.Numeric);
        // The equation uses a superscript ³ and a Unicode minus. From x = 2, f = 8−4−5 = −1 and f′
        // = 3·4−2 = 10, so the first step goes to 2.1. The iteration settles near 2.0945514; the
        // trace starts at the guess and its last row is converged.
        vm.Equation = "x³ − 2x − 5 = 0";
        vm.InitialGuess = "2";
        vm.SolveCommand.Execute(null);
        Assert.True(vm.HasResult, vm.Status);
        Assert.StartsWith("x = 2.0945514", vm.RootText);
        Assert.Equal("2", vm.Trace[0].X);
        Assert.True(vm.Trace[^1].IsConverged);

        // An equation with a second variable gets no root, only a non-empty status.
        vm.Equation = "x + y = 1";
        vm.SolveCommand.Execute(null);
        Assert.False(vm.HasResult);
        Assert.False(string.IsNullOrEmpty(vm.Status));
    }

    [Fact]
    public void Cas_unsaved_notebook_is_listed_by_the_next_session_and_recovered()
    {
        // A unique folder per run; the finally block deletes it with its contents.
        var folder = Path.Combine(Path.GetTempPath(), $"cas-recovery-{Guid.NewGuid():N}");
        try
        {
            var (_, session) = Create();
            // A second Engineer shell on the same session, given a recovery folder so its CAS
            // notebook backs up unsaved work.
            var engineer = new EngineerViewModel(session, new DisplayFormatSettings(), casRecoveryFolder: folder);
            var vm = Assert.IsType<EngineerCasViewModel>(engineer.Surface(EngineerSurfaceKind.Cas));
            // A cell in an unsaved notebook writes a backup, which a later view model on the same
            // folder lists.
            Cell(vm, "x^2 - 1", CasOperation.Factor);

            var next = new EngineerCasViewModel(recoveryFolder: folder);
            var item = Assert.Single(next.Recoveries);
            Assert.Contains("1", item.Measure);
            // Recovering loads the backed-up cell, leaves the notebook without a file path, drops
            // the item from the list and deletes its backup file.
            item.RecoverCommand.Execute(null);
            Assert.Equal("(x − 1)(x + 1)", Out(Assert.Single(next.Cells)));
            Assert.Null(next.FilePath);
            Assert.Empty(next.Recoveries);
            Assert.False(File.Exists(item.Path));

            var third = new EngineerCasViewModel(recoveryFolder: folder);
            // A third view model still finds exactly one backup; discarding it leaves none for any
            // later view model.
            third.Recoveries.Single().DiscardBackupCommand.Execute(null);
            Assert.Empty(new EngineerCasViewModel(recoveryFolder: folder).Recoveries);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Cas_opened_notebook_leaves_no_backup_until_edited()
    {
        var folder = Path.Combine(Path.GetTempPath(), $"cas-recovery-{Guid.NewGuid():N}");
        var path = Path.Combine(Path.GetTempPath(), $"engineer-{Guid.NewGuid():N}.cas");
        try
        {
            var (_, session) = Create();
            var vm = Assert.IsType<EngineerCasViewModel>(new EngineerViewModel(session, new DisplayFormatSettings(), casRecoveryFolder: folder).Surface(EngineerSurfaceKind.Cas));
            Cell(vm, "x^2 - 1", CasOperation.Factor);
            // Saving ties the notebook to a file. Opening that file in a new view model leaves no
            // backup, and only the next edit creates one.
            vm.SaveTo(path);

            var opened = new EngineerCasViewModel(recoveryFolder: folder);
            opened.Load(path);
            Assert.Empty(new EngineerCasViewModel(recoveryFolder: folder).Recoveries);
            Cell(opened, "x^2", CasOperation.Expand);
            Assert.Single(new EngineerCasViewModel(recoveryFolder: folder).Recoveries);
        }
        finally
        {
            Directory.Delete(folder, true);
            File.Delete(path);
        }
    }

    private static CasCellViewModel Cell(EngineerCasViewModel vm, string input, CasOperation operation)
    {
        // Sets the input, then runs the first palette item with this operation across all
        // sections. It returns the last cell on the assumption that inserting appends one.
        vm.InputText = input;
        vm.InsertPaletteItemCommand.Execute(vm.Sections.SelectMany(s => s.Items).First(i => i.Operation == operation));
        return vm.Cells[^1];
    }

    /// <summary>
    /// Errors are turned into "error: …" text, so a failing cell compares as a string instead of
    /// throwing.
    /// </summary>
    private static string Out(CasCellViewModel cell) => cell.HasResult ? SchoolEchoNode.ToText(cell.OutputNodes) : "error: " + cell.ErrorMessage;

    [Fact]
    public void Cas_cells_integrate_limit_series_and_solve()
    {
        var vm = Open<EngineerCasViewModel>(EngineerSurfaceKind.Cas);
        var integral = Cell(vm, "x^2", CasOperation.Integrate);
        // The Bounds chip makes it a definite integral: ∫₀³ x² dx = 27/3 = 9, exactly.
        vm.OpenParameterCommand.Execute(integral.ParameterChips.First(c => c.Kind == CasParameterKind.Bounds));
        vm.ParameterText = "0, 3";
        vm.ApplyParameterCommand.Execute(null);
        Assert.Equal("9", Out(integral));

        Assert.Equal("1", Out(Cell(vm, "sin(x)/x", CasOperation.Limit)));
        var series = Cell(vm, "exp(x)", CasOperation.Series);
        // Series order 4 brings in the x⁴/4! term, rendered as (1)/(24).
        vm.OpenParameterCommand.Execute(series.ParameterChips.First(c => c.Kind == CasParameterKind.Order));
        vm.ParameterText = "4";
        vm.ApplyParameterCommand.Execute(null);
        Assert.Contains("(1)/(24)", Out(series));

        var solve = Cell(vm, "x^2", CasOperation.Solve);
        // Solve has a single chip; setting it to 4 solves x² = 4, so both roots ±2 appear.
        vm.OpenParameterCommand.Execute(solve.ParameterChips.Single());
        vm.ParameterText = "4";
        vm.ApplyParameterCommand.Execute(null);
        Assert.Contains("x = 2", Out(solve));
        Assert.Contains("x = −2", Out(solve));
        // Four cells were made in this notebook, numbered from 1.
        Assert.Equal(4, vm.Cells[^1].CellNumber);
    }

    [Fact]
    public void Cas_chip_reruns_the_cell_a_bad_chip_turns_red_and_latex_copies()
    {
        var vm = Open<EngineerCasViewModel>(EngineerSurfaceKind.Cas);
        var cell = Cell(vm, "x^3", CasOperation.Differentiate);
        // d/dx x³ = 3x². Setting the Order chip to 2 reruns the same cell to 6x and flags it as
        // just rerun.
        Assert.Equal("3x^(2)", Out(cell));
        vm.OpenParameterCommand.Execute(cell.ParameterChips.First(c => c.Kind == CasParameterKind.Order));
        vm.ParameterText = "2";
        vm.ApplyParameterCommand.Execute(null);
        Assert.Equal("6x", Out(cell));
        Assert.True(cell.IsJustReran);

        vm.CopyCellLatexCommand.Execute(cell);
        // The LaTeX copy is recorded in LastCopied, and it spaces the product as "6 x".
        Assert.Equal("6 x", vm.LastCopied);

        vm.OpenParameterCommand.Execute(cell.ParameterChips.First(c => c.Kind == CasParameterKind.Order));
        // A non-numeric order puts the cell in error and marks that chip invalid.
        vm.ParameterText = "two";
        vm.ApplyParameterCommand.Execute(null);
        Assert.True(cell.HasError);
        Assert.True(cell.ParameterChips.First(c => c.Kind == CasParameterKind.Order).IsInvalid);
    }

    [Fact]
    public void Cas_notebook_saves_and_opens_again_with_its_cells_and_edits_move_duplicate_remove()
    {
        var vm = Open<EngineerCasViewModel>(EngineerSurfaceKind.Cas);
        var first = Cell(vm, "(x + 1)^2", CasOperation.Expand);
        Cell(vm, "x^2 - 1", CasOperation.Factor);
        // StartEdit loads the cell into InputText, and committing reruns that same cell: (x+2)² =
        // x² + 4x + 4.
        vm.StartEditCommand.Execute(first);
        vm.InputText = "(x + 2)^2";
        vm.CommitEditCommand.Execute(null);
        Assert.Equal("x^(2) + 4x + 4", Out(first));
        // After the move, the Factor cell is at index 0. Removing index 0 after the duplicate
        // leaves two cells.
        vm.MoveCellDownCommand.Execute(first);
        Assert.Same(first, vm.Cells[1]);
        vm.DuplicateCellCommand.Execute(first);
        vm.RemoveCellCommand.Execute(vm.Cells[0]);
        Assert.Equal(2, vm.Cells.Count);

        var path = Path.Combine(Path.GetTempPath(), $"engineer-{Guid.NewGuid():N}.cas");
        try
        {
            vm.SaveTo(path);
            var reopened = new EngineerCasViewModel();
            reopened.Load(path);
            // Reopening must reproduce every cell's output, and the reopened file is the only
            // entry in Files.
            Assert.Equal(vm.Cells.Select(Out), reopened.Cells.Select(Out));
            Assert.Equal(path, reopened.Files.Single().Path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Plot_draws_sine_traces_zooms_to_a_box_and_g_solves_a_root()
    {
        var vm = Open<EngineerPlotViewModel>(EngineerSurfaceKind.Plot);
        // Setting the expression replots at once into a single series; point 10's y equals sin x
        // to 9 places.
        vm.Expression1 = "sin(x)";
        var curve = Assert.Single(vm.Series);
        Assert.Equal(Math.Sin(curve.Points[10].X), curve.Points[10].Y, 9);

        vm.TraceAt(Math.PI / 2);
        // Tracing at π/2 lands on the peak, y = 1.
        Assert.Equal(1, vm.TracePoint!.Value.Y, 9);
        Assert.Contains("y = 1", vm.TraceText);

        vm.SetToolCommand.Execute(PlotToolMode.Zoom);
        // The box spans the left half and the top half of a 200×100 canvas. Pixel y grows
        // downward, so the view becomes x −10..0 and y 0..6, and the series is resampled from the
        // new left edge.
        vm.Viewport.ZoomTo(new Avalonia.Point(0, 0), new Avalonia.Point(100, 50), new Avalonia.Size(200, 100));
        Assert.Equal((-10d, 0d, 0d, 6d), (vm.Viewport.XMin, vm.Viewport.XMax, vm.Viewport.YMin, vm.Viewport.YMax));
        Assert.Equal(-10, vm.Series[0].Points[0].X);

        vm.SetToolCommand.Execute(PlotToolMode.GSolve);
        // G-Solve on [2, 4] finds the single root of sin, π.
        vm.Solve(2, 4);
        Assert.Equal(Math.PI, Assert.Single(vm.Marks).X, 7);

        // With a second curve, y = 0.5, solving reports intersections. The first mark is π/6; 5π/6
        // also lies in [0, 3], but only Marks[0] is checked.
        vm.Expression2 = "0.5";
        vm.Solve(0, 3);
        Assert.Equal(Math.PI / 6, vm.Marks[0].X, 7);
        Assert.StartsWith("Intersection", vm.SolveText);

        // A two-variable expression cannot be plotted, and the reason goes to Status.
        vm.Expression1 = "sin(x y)";
        Assert.False(string.IsNullOrEmpty(vm.Status));
    }

    [Fact]
    public void Cas_decimal_reading_takes_the_engineer_precision_setting()
    {
        // Precision 4 rounds 7/12 = 0.58333… to 0.5833. Changing the same settings object
        // afterwards affects the next cell's reading.
        var settings = new Meldero.Desktop.Settings.SettingsRoot { EngineerPrecision = 4 };
        var engineer = new EngineerViewModel(new DesktopTapeSession(), new DisplayFormatSettings(), settings: settings);
        var vm = Assert.IsType<EngineerCasViewModel>(engineer.Surface(EngineerSurfaceKind.Cas));
        Assert.Equal("≈ 0.5833", Cell(vm, "7/12", CasOperation.Simplify).DecimalReading);
        settings.EngineerPrecision = 10;
        Assert.Equal("≈ 0.5833333333", Cell(vm, "7/12", CasOperation.Simplify).DecimalReading);
    }
}
