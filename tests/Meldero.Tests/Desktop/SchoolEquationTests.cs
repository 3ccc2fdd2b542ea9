/*
 * Tests School's Equation, Inequality, Base-N and Recursion surfaces as the user reaches them.
 * Each test builds a School mode view model, navigates its rail to one surface, and works on the
 * view model it shows. Equations and inequalities are typed as text, partly with the Unicode minus
 * sign, and solved by command. Results are then read back from the surface's verdict, rows, chips
 * and steps. Base-N and Recursion update from typed properties and commands in the same way, and
 * parse errors are checked to show on the surface, not thrown.
 */
using Meldero.Desktop.Input;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.School;
using Meldero.Desktop.ViewModels.School.BaseN;
using Meldero.Desktop.ViewModels.School.Equation;
using Meldero.Desktop.ViewModels.School.Inequality;
using Meldero.Desktop.ViewModels.School.Recursion;
using Meldero.Engine.Leibniz.Recursion;
using Xunit;

namespace Meldero.Tests.Desktop;

/// <summary>School's Equation, Inequality, Base-N and Recursion surfaces, opened from the rail as the program does.</summary>
public sealed class SchoolEquationTests
{
    /// <summary>
    /// Every call builds a fresh School mode with its own tape session and display settings, then
    /// navigates to the single rail item of that kind. The test fails if the active surface is not
    /// of type T.
    /// </summary>
    private static T Open<T>(SchoolSurfaceKind kind)
    {
        var school = new SchoolModeViewModel(new DesktopTapeSession(), new DisplayFormatSettings());
        school.NavigateToCommand.Execute(school.RailItems.Single(i => i.Kind == kind));
        return Assert.IsType<T>(school.ActiveSurfaceContent);
    }

    /// <summary>
    /// Picks the equation tab before the text is set, then solves with the typed text.
    /// </summary>
    private static SchoolEquationViewModel Equation(EquationTab tab, string text)
    {
        var eq = Open<SchoolEquationViewModel>(SchoolSurfaceKind.Equation);
        eq.SelectTabCommand.Execute(tab);
        eq.EquationText = text;
        eq.SolveCommand.Execute(null);
        return eq;
    }

    [Fact]
    public void Linear_system_gives_its_solution_with_row_steps_and_checks()
    {
        var eq = Open<SchoolEquationViewModel>(SchoolSurfaceKind.Equation);
        // The first two typed lines form a two-by-two system; 2x + 3y = 7 and x − y = 1 give x =
        // 2, y = 1, and both checks must hold.
        eq.TypedLines[0].Text = "2x + 3y = 7";
        eq.TypedLines[1].Text = "x − y = 1";
        eq.SolveCommand.Execute(null);

        Assert.True(eq.Verdict!.IsGood);
        Assert.Equal(["x = 2", "y = 1"], eq.Variables.Select(v => $"{v.Name} = {v.Value}"));
        Assert.Contains(eq.Steps, s => s.Title.StartsWith("R2 ← R2 −") && s.HasMatrix);
        Assert.All(eq.Checks, c => Assert.True(c.Satisfied));
    }

    [Fact]
    public void Dependent_system_says_infinitely_many()
    {
        var eq = Open<SchoolEquationViewModel>(SchoolSurfaceKind.Equation);
        eq.TypedLines[0].Text = "x + y = 1";
        // The second equation is twice the first, so elimination leaves no unique solution and the
        // verdict is informational, not good.
        eq.TypedLines[1].Text = "2x + 2y = 2";
        eq.SolveCommand.Execute(null);

        Assert.True(eq.Verdict!.IsInfo);
        Assert.Equal("Infinitely many solutions", eq.Verdict.Title);
    }

    [Fact]
    public void Quadratic_shows_its_discriminant_and_rational_roots()
    {
        // The discriminant is 25 − 24 = 1, so only the "D > 0" chip is active and the roots are 2
        // and 3.
        var eq = Equation(EquationTab.Quadratic, "x² − 5x + 6 = 0");

        Assert.Equal("D > 0", eq.DiscriminantChips.Single(c => c.Active).Symbol);
        Assert.Equal(["2", "3"], eq.Roots.Select(r => r.Primary));
    }

    [Fact]
    public void Irrational_roots_stay_exact_as_surds_beside_their_decimals()
    {
        // Written with ASCII "^" and "-", yet the surds come out with the Unicode minus, and each
        // root keeps a four-decimal approximation as its secondary text.
        var eq = Equation(EquationTab.Quadratic, "x^2 - 2 = 0");

        Assert.Equal(["−√2", "√2"], eq.Roots.Select(r => r.Primary));
        Assert.Equal(["≈ −1.4142", "≈ 1.4142"], eq.Roots.Select(r => r.Secondary));
    }

    [Fact]
    public void Numeric_root_of_cos_x_equals_x_with_its_iteration_table()
    {
        // The root is shown to four decimals, while the last iteration row keeps more digits.
        var eq = Equation(EquationTab.Numeric, "cos x = x");

        Assert.Equal("0.7391", eq.Roots.Single().Primary);
        Assert.NotEmpty(eq.IterationRows);
        Assert.StartsWith("0.739085", eq.IterationRows[^1].X);
    }

    [Fact]
    public void Numeric_newton_whose_values_outgrow_a_decimal_finds_no_root()
    {
        var eq = Open<SchoolEquationViewModel>(SchoolSurfaceKind.Equation);
        eq.SelectTabCommand.Execute(EquationTab.Numeric);
        // From a guess of 200, 2^x is already past the decimal range, so Newton stops with a
        // warning and no root.
        eq.EquationText = "2^x = 0";
        eq.Guess = "200";
        eq.SolveCommand.Execute(null);

        Assert.True(eq.Verdict!.IsWarn);
        Assert.Empty(eq.Roots);
    }

    [Fact]
    public void An_equation_that_does_not_parse_shows_its_error()
    {
        var eq = Equation(EquationTab.Quadratic, "x² + = 3");

        Assert.True(eq.Verdict!.IsWarn);
        Assert.Equal("The equation cannot be read", eq.Verdict.Title);
        Assert.Empty(eq.Roots);
    }

    [Fact]
    public void Polynomial_keeps_a_repeated_root_with_its_multiplicity()
    {
        // Roots are listed ascending, and the double root at 1 carries a ×2 badge.
        var eq = Equation(EquationTab.Polynomial, "(x − 1)²(x + 2) = 0");

        Assert.Equal(["−2", "1"], eq.Roots.Select(r => r.Primary));
        Assert.Equal("×2", eq.Roots[1].MultiplicityBadge);
    }

    /// <summary>
    /// When no mode is given, the surface picks one from the text, which the tests check through
    /// iq.Mode.
    /// </summary>
    private static SchoolInequalityViewModel Inequality(string text, InequalityMode? mode = null)
    {
        var iq = Open<SchoolInequalityViewModel>(SchoolSurfaceKind.Inequality);
        if (mode is { } m)
            iq.SelectModeCommand.Execute(m);
        iq.Input = text;
        iq.SolveCommand.Execute(null);
        return iq;
    }

    [Fact]
    public void Quadratic_inequality_gives_the_interval_with_its_sign_chart_in_three_notations()
    {
        var iq = Inequality("x² − 5x + 6 < 0");

        Assert.Equal(InequalityMode.Quadratic, iq.Mode);
        Assert.Equal("2 < x < 3", iq.SolutionText);
        Assert.Equal(["2 < x < 3", "(2, 3)", "{x : 2 < x < 3}"], iq.NotationRows.Select(r => r.Value));
        var signs = iq.SignCharts.Single().Rows[0].Cells;
        // The single chart row has one sign per interval split at 2 and 3; "< 0" keeps only the
        // middle, negative interval.
        Assert.Equal(["+", "−", "+"], signs.Select(c => c.Text));
        Assert.Equal(["x = 2", "x = 3"], iq.CriticalChips.Select(c => c.Label));
    }

    [Fact]
    public void Absolute_value_inequality_gives_a_closed_interval()
    {
        // |x − 1| ≤ 2 means −2 ≤ x − 1 ≤ 2, hence −1 ≤ x ≤ 3 with both ends kept.
        var iq = Inequality("|x − 1| ≤ 2");

        Assert.Equal(InequalityMode.Absolute, iq.Mode);
        Assert.Equal("−1 ≤ x ≤ 3", iq.SolutionText);
    }

    [Fact]
    public void Compound_or_of_two_linear_inequalities_is_their_union()
    {
        var iq = Open<SchoolInequalityViewModel>(SchoolSurfaceKind.Inequality);
        iq.SelectModeCommand.Execute(InequalityMode.Compound);
        // 2x < −2 gives x < −1 and x − 4 > 0 gives x > 4. Or joins them as a union, and each
        // inequality gets its own sign chart.
        iq.Input = "2x < −2";
        iq.SecondInput = "x − 4 > 0";
        iq.SelectJoinCommand.Execute(CompoundJoin.Or);
        iq.SolveCommand.Execute(null);

        Assert.Equal("x < −1 or x > 4", iq.SolutionText);
        Assert.Equal(2, iq.SignCharts.Count);
    }

    [Fact]
    public void Rational_inequality_shows_its_pole_outside_the_solution()
    {
        // The zero at −2 is kept because of "≤", but x = 1 is a pole, so the interval stays open
        // there.
        var iq = Inequality("(x + 2)/(x − 1) ≤ 0");

        Assert.Equal(InequalityMode.Rational, iq.Mode);
        Assert.Contains(iq.CriticalChips, c => c.Pole && c.Label.StartsWith("x = 1"));
        Assert.Equal("−2 ≤ x < 1", iq.SolutionText);
    }

    [Fact]
    public void An_inequality_without_its_sign_is_an_error()
    {
        // An equals sign is not an inequality, so the surface shows an error and no notations.
        var iq = Inequality("x² − 1 = 0");

        Assert.True(iq.HasError);
        Assert.Empty(iq.NotationRows);
    }

    [Fact]
    public void Base_n_shows_45_in_binary_octal_and_hex_and_a_clicked_bit_changes_it()
    {
        var bn = Open<SchoolBaseNViewModel>(SchoolSurfaceKind.BaseN);
        // 45 = 32 + 8 + 4 + 1 = 101101₂; the first bit shown is the sign bit.
        bn.Input = "45";

        Assert.Equal(["101101₂", "55₈", "45₁₀", "2D₁₆"], bn.Conversions.Select(c => c.Value));
        Assert.True(bn.Bits[0].IsSign);

        // Bit 1 of 45 is 0, so toggling it adds 2, giving 47, and the typed input is rewritten to
        // match.
        bn.ToggleBitCommand.Execute(bn.Bits.Single(b => b.Position == 1));
        Assert.Equal(47, bn.Value);
        Assert.Equal("47", bn.Input);
        Assert.True(bn.Bits.Single(b => b.Position == 1).IsOne);
    }

    [Fact]
    public void Base_n_bitwise_and_and_shift_show_their_working()
    {
        var bn = Open<SchoolBaseNViewModel>(SchoolSurfaceKind.BaseN);
        bn.Input = "45";
        bn.Operand = "15";
        // 101101 AND 001111 = 001101 = 13; the working shows each operand in sixteen bits.
        bn.ApplyCommand.Execute("AND");

        Assert.Equal(13, bn.Value);
        Assert.Equal(["    0000000000101101", "AND 0000000000001111", "=   0000000000001101"], bn.Working.Select(w => w.Op));

        bn.Operand = "2";
        // Shifting the previous result 13 left by 2 gives 13 × 4 = 52.
        bn.ApplyCommand.Execute("SHL");
        Assert.Equal(52, bn.Value);
        Assert.Equal("(52)", bn.Working[^1].Value);
    }

    [Fact]
    public void Base_n_digit_outside_the_base_is_an_error()
    {
        var bn = Open<SchoolBaseNViewModel>(SchoolSurfaceKind.BaseN);
        bn.SelectBaseCommand.Execute(8);
        bn.Input = "19";

        Assert.True(bn.HasError);
        Assert.Equal("'9' is not a digit of base 8.", bn.Error);
    }

    [Fact]
    public void Recursion_double_plus_one_narrates_each_term_and_diverges()
    {
        var rec = Open<SchoolRecursionViewModel>(SchoolSurfaceKind.Recursion);
        // U(n+1) = 2U(n) + 1 from U(0) = 0 gives 0, 1, 3, 7, 15. Its fixed point solves L = 2L +
        // 1, so L = −1, yet the terms run away from it.
        rec.Sequences[0].Rhs = "2U(n) + 1";
        rec.Sequences[0].Initial0 = "0";
        rec.TermCount = "5";
        rec.CalculateCommand.Execute(null);

        Assert.Equal(["0", "1", "3", "7", "15"], rec.Rows.Select(r => r.Cells[0].Text));
        // Steps are indexed by term, so step 4 builds U(4) from U(3) = 7.
        Assert.Equal("U(4) = 2U(3) + 1", rec.Steps[4].Title);
        Assert.Equal("= 2 × 7 + 1 = 15", rec.Steps[4].Expression);
        Assert.Equal(ConvergenceVerdict.Diverged, rec.Verdicts.Single().Kind);
        Assert.Contains(rec.VarRows, v => v.Name == "L" && v.Value == "−1");

        // Selecting the row for U(2) marks that row, and the test expects the step for U(3), which
        // lies after it, to be pending.
        rec.SelectRowCommand.Execute(rec.Rows[2]);
        Assert.True(rec.Rows[2].IsSelected);
        Assert.True(rec.Steps[3].Pending);
    }

    [Fact]
    public void Recursion_two_term_rule_and_an_example_from_the_list()
    {
        var rec = Open<SchoolRecursionViewModel>(SchoolSurfaceKind.Recursion);
        // Applying an example fills the rule and initial values and calculates at once, so rows
        // are ready without CalculateCommand.
        rec.ApplyExampleCommand.Execute(rec.Examples.Single(e => e.Title == "Fibonacci"));

        Assert.Equal(2, rec.Sequences[0].Order);
        Assert.Equal(["0", "1", "1", "2", "3", "5", "8"], rec.Rows.Take(7).Select(r => r.Cells[0].Text));

        rec.TermCount = "30";
        // The term count set first stays in force when the next example is applied and calculated.
        rec.ApplyExampleCommand.Execute(rec.Examples.Single(e => e.Title == "Towards a limit"));
        Assert.Equal(ConvergenceVerdict.Converged, rec.Verdicts.Single().Kind);
    }

    [Fact]
    public void Recursion_graph_and_cobweb_have_something_to_draw()
    {
        var rec = Open<SchoolRecursionViewModel>(SchoolSurfaceKind.Recursion);
        rec.Sequences[0].Rhs = "2U(n) + 1";
        rec.CalculateCommand.Execute(null);
        // The graph has one series with a point per computed row.
        Assert.Equal(rec.Rows.Count, rec.Plot!.Series.Single().Count);

        rec.SelectVisualCommand.Execute(RecursionVisualMode.Cobweb);
        Assert.True(rec.Plot!.IsCobweb);
        Assert.NotEmpty(rec.Plot.Cobweb);
        Assert.NotEmpty(rec.Plot.Curve);
    }

    [Fact]
    public void Recursion_rule_that_does_not_parse_shows_its_error_on_the_sequence()
    {
        var rec = Open<SchoolRecursionViewModel>(SchoolSurfaceKind.Recursion);
        // The rule ends in a dangling "+", so the error sits on that sequence and no rows are
        // computed.
        rec.Sequences[0].Rhs = "2U(n) +";
        rec.CalculateCommand.Execute(null);

        Assert.True(rec.Sequences[0].HasError);
        Assert.Empty(rec.Rows);
    }
}
