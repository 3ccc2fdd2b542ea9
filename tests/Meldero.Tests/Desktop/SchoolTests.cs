/*
 * Covers the School mode shell and its Calculate surface: Home and rail navigation, keypad entry,
 * exact and decimal display, Ans carry-on, factorials, the working list and tape, the exact
 * evaluator on its own, and the free timer under a free licence. Keys are pressed by id through
 * the calculator machine. Results are read as text built from echo nodes, so fractions show as
 * (n)/(d) and roots as √(…).
 */
using Meldero.Desktop.Input;
using Meldero.Desktop.Licensing;
using Meldero.Desktop.Settings;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.School;
using Meldero.Engine.Leibniz;
using Xunit;

namespace Meldero.Tests.Desktop;

public sealed class SchoolTests
{
    /// <summary>
    /// A session passed in by the caller lets a test inspect the tape afterwards.
    /// </summary>
    private static SchoolModeViewModel StartSchool(DesktopTapeSession? session = null) =>
        new(session ?? new DesktopTapeSession(), new DisplayFormatSettings());

    /// <summary>Opens Calculate from the rail, as a click does.</summary>
    private static SchoolCalculateViewModel OpenCalculate(SchoolModeViewModel school)
    {
        school.NavigateToCommand.Execute(school.RailItems.Single(i => i.Kind == SchoolSurfaceKind.Calculate));
        // IsType both checks the surface type and returns it cast.
        return Assert.IsType<SchoolCalculateViewModel>(school.ActiveSurfaceContent);
    }

    /// <summary>Presses School keypad keys by id (base layer), as the keypad sends them.</summary>
    private static void Press(SchoolCalculateViewModel vm, params string[] ids)
    {
        foreach (var id in ids)
            vm.Machine.Execute(vm.SciKeys.Concat(vm.NumKeys).First(k => k.Id == id).Command);
    }

    private static string Text(IEnumerable<SchoolEchoNode> nodes) => SchoolEchoNode.ToText(nodes);

    [Fact]
    public void Starts_on_Home_whose_tools_grid_opens_each_surface_and_placeholders_say_so()
    {
        var school = StartSchool();

        var home = Assert.IsType<SchoolHomeViewModel>(school.ActiveSurfaceContent);
        Assert.True(school.RailItems[0].IsActive);
        // Home's tools grid repeats every rail item after Home itself.
        Assert.Equal(school.RailItems.Skip(1), home.Tools);

        var percents = home.Tools.Single(t => t.Kind == SchoolSurfaceKind.Percents);
        home.OpenCommand.Execute(percents);
        Assert.True(percents.IsActive);
        // Opening a tool from Home makes its rail item active and Home inactive.
        Assert.False(school.RailItems[0].IsActive);

        var python = school.RailFooterItems.Single(t => t.Kind == SchoolSurfaceKind.Python);
        school.NavigateToCommand.Execute(python);
        var placeholder = Assert.IsType<SchoolSurfacePlaceholderViewModel>(school.ActiveSurfaceContent);
        Assert.Equal("Python", placeholder.Title);
        // The Python footer item opens a placeholder whose title and note both name it.
        Assert.Contains("Python", placeholder.Note);

        // A surface is made once: Home comes back as it was.
        school.NavigateToCommand.Execute(school.RailItems[0]);
        Assert.Same(home, school.ActiveSurfaceContent);
    }

    [Fact]
    public void Calculate_shows_two_thirds_plus_root_eight_exactly_and_S_D_switches_to_the_decimal_and_back()
    {
        var calc = OpenCalculate(StartSchool());

        // 2 x/y 3 ▶ + √ 8 EXE: the typed 2 becomes the numerator, ▶ leaves the denominator.
        Press(calc, "d2", "frac", "d3", "d6.nav", "add", "rootn", "d8");
        Assert.True(calc.Display.IsEditing);
        // Caret nodes are dropped so the text does not depend on where editing stopped.
        Assert.Equal("(2)/(3)+√(8)", Text(calc.Display.EchoNodes.Where(n => n is not SchoolEchoNode.Caret)));
        Press(calc, "exe");

        Assert.True(calc.Display.HasResult && calc.Display.HasExact && calc.Display.ExactIsHeadline);
        // √8 simplifies to 2√2, and 2/3 + 2√2 = 3.49509…, shown as the decimal ghost under the
        // exact form.
        Assert.Equal("(2)/(3)+2√(2)", Text(calc.Display.ExactNodes));
        Assert.StartsWith("≈ 3.4950", calc.Display.DecimalGhost);

        calc.Display.ToggleSDCommand.Execute(null);
        // The toggle puts the decimal in the headline with the exact form as a ghost; the sd key
        // swaps them back.
        Assert.False(calc.Display.ExactIsHeadline);
        Assert.True(calc.Display.ShowExactGhost);
        Assert.StartsWith("3.4950", calc.Display.DecimalHeadline);

        Press(calc, "sd");
        Assert.True(calc.Display.ExactIsHeadline);
    }

    [Fact]
    public void Sine_of_thirty_degrees_is_one_half_and_Ans_carries_it_on()
    {
        var calc = OpenCalculate(StartSchool());
        calc.Machine.AngleMode = AngleMode.Degrees;

        Press(calc, "sin", "d3", "d0", "exe");
        // sin 30° is exactly 1/2, and the DEG annunciator shows the angle mode.
        Assert.Equal("(1)/(2)", Text(calc.Display.ExactNodes));
        Assert.Contains(calc.Display.Annunciators, a => a.Label == "DEG");

        // An operator after a result starts from Ans: Ans × 4 = 2.
        Press(calc, "mul", "d4", "exe");
        // Ans × 4 = 1/2 × 4 = 2, shown as a decimal with no exact form.
        Assert.Equal("Ans×4", Text(calc.Display.EchoNodes));
        Assert.Equal("2", calc.Display.DecimalHeadline);
        Assert.False(calc.Display.HasExact);

        Press(calc, "ans", "add", "d1", "exe");
        // The Ans key gives 2 + 1 = 3.
        Assert.Equal("3", calc.Display.DecimalHeadline);
    }

    [Fact]
    public void Square_and_power_right_after_a_result_carry_on_from_Ans()
    {
        var calc = OpenCalculate(StartSchool());

        Press(calc, "d3", "exe", "sqr", "exe");
        // Squaring straight after the result 3 gives 9.
        Assert.Equal("9", calc.Display.DecimalHeadline);

        Press(calc, "d2", "exe", "pow", "d3", "exe");
        // Raising the result 2 to the power 3 gives 8.
        Assert.Equal("8", calc.Display.DecimalHeadline);
    }

    [Fact]
    public void Factorial_takes_the_bracket_the_figure_or_the_factorial_before_it()
    {
        var calc = OpenCalculate(StartSchool());

        // The keypad sends ( and ) with their side, as KeypadControl does.
        calc.Machine.Execute(new CalcCommand.Paren(ParenSide.Open));
        Press(calc, "d2", "add", "d1");
        calc.Machine.Execute(new CalcCommand.Paren(ParenSide.Close));
        Press(calc, "fact", "exe");
        Assert.Equal("(2+1)!", Text(calc.Display.EchoNodes));
        // A factorial after a closing bracket takes the whole bracket: (2+1)! = 3! = 6.
        Assert.Equal("6", calc.Display.DecimalHeadline);

        Press(calc, "d3", "fact", "fact", "exe");
        Assert.Equal("3!!", Text(calc.Display.EchoNodes));
        // Two factorial keys nest as (3!)! = 6! = 720, not a double factorial.
        Assert.Equal("720", calc.Display.DecimalHeadline);

        // A power takes its base along; ▶ leaves a figure, as CTRL 6 does.
        Press(calc, "d2", "sqr", "fact", "exe");
        Assert.Equal("(2^(2))!", Text(calc.Display.EchoNodes));
        // The square goes along with its base: (2²)! = 4! = 24.
        Assert.Equal("24", calc.Display.DecimalHeadline);
        Press(calc, "rootn", "d9");
        calc.Machine.Execute(new CalcCommand.Navigate(NavigateDirection.Right));
        Press(calc, "fact", "exe");
        // Moving right leaves the root, so the factorial takes √9 = 3 and gives 3! = 6.
        Assert.Equal("6", calc.Display.DecimalHeadline);
    }

    [Fact]
    public void Working_lists_each_line_the_tape_gets_each_result_and_one_over_zero_shows_the_error()
    {
        var session = new DesktopTapeSession();
        var calc = OpenCalculate(StartSchool(session));

        Press(calc, "d1", "div", "d0", "exe");
        Assert.True(calc.Display.HasResult);
        // Division by zero still counts as a result, shown as an error in the decimal headline
        // with no exact form.
        Assert.Contains("DIV-BY-ZERO", calc.Display.DecimalHeadline);
        Assert.False(calc.Display.HasExact);

        Press(calc, "d1", "frac", "d4", "exe");

        // The error line stays in the working list next to the later line.
        Assert.Equal(new[] { "1÷0", "(1)/(4)" }, calc.Working.Entries.Select(e => Text(e.Input)));
        Assert.Equal("(1)/(4)", Text(calc.Working.Entries[1].Result));
        Assert.Equal("Lines: 2", calc.Working.Footer);
        Assert.Equal(2, session.Tape.Entries.Count);
        // Both results reach the tape, the last one as 1/4 = 0.25.
        Assert.Equal(0.25m, session.Tape.Entries[^1].Value!.Value.AsDecimal);
    }

    [Fact]
    public void In_radians_trig_reads_radians_and_has_no_exact_form()
    {
        var calc = OpenCalculate(StartSchool());

        Press(calc, "sin", "frac", "pi", "d2.nav", "d6", "exe");

        // In radians sin(π/6) = 0.5, and no exact form is offered.
        Assert.StartsWith("0.5", calc.Display.DecimalHeadline);
        Assert.False(calc.Display.HasExact);
    }

    [Theory]
    [InlineData("1/(1+sqrt(2))", "−1+√(2)")]
    [InlineData("0.5+0.25", "(3)/(4)")]
    [InlineData("tan(60)", "√(3)")]
    public void Exact_evaluator_simplifies_fractions_and_surds(string source, string expected)
    {
        // 1/(1+√2) rationalises to √2 − 1, shown as −1 + √(2); 0.5 + 0.25 = 3/4; tan 60° = √3.
        var value = new SchoolExactEvaluator().TryEvaluate(source, AngleMode.Degrees);
        Assert.Equal(expected, Text(value!.ToEchoNodes()));
    }

    [Theory]
    [InlineData("pi")]
    [InlineData("ln(2)")]
    public void Exact_evaluator_gives_no_form_where_there_is_none(string source)
    {
        // π and ln 2 have no exact form here, so TryEvaluate returns null.
        Assert.Null(new SchoolExactEvaluator().TryEvaluate(source, AngleMode.Degrees));
    }

    [Fact]
    public void The_free_timer_counts_in_School_as_in_Simple()
    {
        // A GUID folder keeps the timer's file apart for each run.
        var folder = Path.Combine(Path.GetTempPath(), "meldero-school-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        try
        {
            using var timer = new FreeTimerService(Path.Combine(folder, "ft"), 3600, _ => { });
            var session = new DesktopTapeSession();
            var shell = new MainWindowViewModel(
                mode => mode == CalculatorMode.School ? new SchoolModeViewModel(session, new DisplayFormatSettings()) : mode.ToString(),
                timer, new LicenseVerdict(LicenseTier.Free), new SettingsRoot());

            shell.ModeTabs.SelectMode(CalculatorMode.School);
            Assert.IsType<SchoolModeViewModel>(shell.ActiveView);
            // Entering School under the free tier arms the timer.
            Assert.True(timer.IsArmed);
        }
        finally
        {
            // The timer is disposed at the end of the try block, before this delete runs, and the
            // folder goes even when an assertion fails.
            Directory.Delete(folder, true);
        }
    }
}
