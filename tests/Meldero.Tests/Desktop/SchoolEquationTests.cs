using Meldero.Desktop.Input;
using Meldero.Desktop.Tape;
using Meldero.Desktop.ViewModels;
using Meldero.Desktop.ViewModels.School;
using Meldero.Desktop.ViewModels.School.Equation;
using Xunit;

namespace Meldero.Tests.Desktop;

/// <summary>School's Equation, Inequality, Base-N and Recursion surfaces, opened from the rail as the program does.</summary>
public sealed class SchoolEquationTests
{
    private static T Open<T>(SchoolSurfaceKind kind)
    {
        var school = new SchoolModeViewModel(new DesktopTapeSession(), new DisplayFormatSettings());
        school.NavigateToCommand.Execute(school.RailItems.Single(i => i.Kind == kind));
        return Assert.IsType<T>(school.ActiveSurfaceContent);
    }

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
        eq.TypedLines[0].Text = "2x + 3y = 7";
        eq.TypedLines[1].Text = "x − y = 1";
        eq.SolveCommand.Execute(null);

        Assert.True(eq.Verdict!.IsGood);
        Assert.Equal(["x = 2", "y = 1"], eq.Variables.Select(v => $"{v.Name} = {v.Value}"));
        Assert.Contains(eq.Steps, s => s.Title.StartsWith("R2 ← R2 −") && s.HasMatrix);
        Assert.All(eq.Checks, c => Assert.True(c.Satisfied));
        Assert.Equal("7", eq.Checks[0].Rhs);
    }

    [Fact]
    public void Dependent_system_says_infinitely_many()
    {
        var eq = Open<SchoolEquationViewModel>(SchoolSurfaceKind.Equation);
        eq.TypedLines[0].Text = "x + y = 1";
        eq.TypedLines[1].Text = "2x + 2y = 2";
        eq.SolveCommand.Execute(null);

        Assert.True(eq.Verdict!.IsInfo);
        Assert.Equal("Infinitely many solutions", eq.Verdict.Title);
    }

    [Fact]
    public void Quadratic_shows_its_discriminant_and_rational_roots()
    {
        var eq = Equation(EquationTab.Quadratic, "x² − 5x + 6 = 0");

        Assert.Equal("D > 0", eq.DiscriminantChips.Single(c => c.Active).Symbol);
        Assert.Equal(["2", "3"], eq.Roots.Select(r => r.Primary));
    }

    [Fact]
    public void Irrational_roots_stay_exact_as_surds_beside_their_decimals()
    {
        var eq = Equation(EquationTab.Quadratic, "x^2 - 2 = 0");

        Assert.Equal(["−√2", "√2"], eq.Roots.Select(r => r.Primary));
        Assert.Equal(["≈ −1.4142", "≈ 1.4142"], eq.Roots.Select(r => r.Secondary));
    }

    [Fact]
    public void Numeric_root_of_cos_x_equals_x_with_its_iteration_table()
    {
        var eq = Equation(EquationTab.Numeric, "cos x = x");

        Assert.Equal("0.7391", eq.Roots.Single().Primary);
        Assert.NotEmpty(eq.IterationRows);
        Assert.StartsWith("0.739085", eq.IterationRows[^1].X);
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
        var eq = Equation(EquationTab.Polynomial, "(x − 1)²(x + 2) = 0");

        Assert.Equal(["−2", "1"], eq.Roots.Select(r => r.Primary));
        Assert.Equal("×2", eq.Roots[1].MultiplicityBadge);
    }
}
