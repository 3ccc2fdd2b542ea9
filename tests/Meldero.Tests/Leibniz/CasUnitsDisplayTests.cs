/*
 * Tests for the CAS, unit conversion and number formatting. CAS results are compared structurally
 * against expressions built with CasBuilder, aliased B. Some inputs come from IR trees converted
 * by CasBridge, others are built directly. The expected values therefore fix the term and factor
 * order the operations return. Unit tests resolve names in a UnitRegistry and compare conversion
 * factors. Formatter tests check Fix and Sci output, including the decimal range limit.
 */
using Meldero.Engine.Leibniz.Cas;
using Meldero.Engine.Leibniz.Cas.Bridge;
using Meldero.Engine.Leibniz.Cas.Ir;
using Meldero.Engine.Leibniz.Cas.Operations;
using Meldero.Engine.Leibniz.Display;
using Meldero.Engine.Leibniz.Ir;
using Meldero.Engine.Leibniz.Units;
using Xunit;
using B = Meldero.Engine.Leibniz.Cas.Ir.CasBuilder;

namespace Meldero.Tests.Leibniz;

public class CasUnitsDisplayTests
{
    /// <summary>
    /// The shared symbol that expected expressions are built from.
    /// </summary>
    private static readonly CasExpression X = B.Symbol("x");

    /// <summary>
    /// IR helpers; integer literals are carried as text with Type "Int".
    /// </summary>
    private static IrExpression Op(string op, IrExpression l, IrExpression r) => new BinaryOperator { Op = op, Left = l, Right = r };

    private static IrExpression Int(string v) => new NumberLiteral { Value = v, Type = "Int" };

    [Fact]
    public void Cas_simplify_expand_factor_through_the_bridge()
    {
        var x = new VariableReference { Name = "x" };
        // x+x goes through the bridge and simplifies to 2·x.
        var sum = CasBridge.ToCas(Op("+", x, x));
        Assert.Equal(B.Product(B.Integer(2), X), CasOperations.Simplify(sum));

        var square = CasBridge.ToCas(Op("^", Op("+", x, Int("1")), Int("2")));
        var expanded = CasOperations.Expand(square);
        // (x+1)^2 expands to x^2 + 2x + 1, in exactly this order; converted back to IR, its root
        // is a BinaryOperator.
        Assert.Equal(B.Sum(B.Power(X, B.Integer(2)), B.Product(B.Integer(2), X), B.Integer(1)), expanded);
        Assert.Equal("BinaryOperator", CasBridge.ToIr(expanded).Kind);

        var factored = CasOperations.Factor(B.Subtract(B.Power(X, B.Integer(2)), B.Integer(1)));
        // x^2 − 1 factors into (x − 1)(x + 1), with the factors in this order.
        Assert.Equal(B.Product(B.Subtract(X, B.Integer(1)), B.Sum(X, B.Integer(1))), factored);
    }

    [Fact]
    public void Cas_differentiate_integrate_solve()
    {
        var cube = B.Power(X, B.Integer(3));
        // The first derivative of x^3 is 3x^2; the integral of 2x is x^2, with no constant added.
        Assert.Equal(B.Product(B.Integer(3), B.Power(X, B.Integer(2))), CasOperations.Differentiate(cube, "x", 1));
        Assert.Equal(B.Power(X, B.Integer(2)), CasOperations.Integrate(B.Product(B.Integer(2), X), "x"));

        // x^2 − 4 has roots ±2; only membership is checked, not their order.
        var roots = CasOperations.Solve(B.Subtract(B.Power(X, B.Integer(2)), B.Integer(4)), "x");
        Assert.Equal(2, roots.Count);
        Assert.Contains(B.Integer(-2), roots);
        Assert.Contains(B.Integer(2), roots);
    }

    [Fact]
    public void Units_one_kilometre_in_miles()
    {
        var units = new UnitRegistry();
        // The factor is rounded to 9 places: 1 km is 0.621371192 miles.
        Assert.Equal(0.621371192m, Math.Round(units.Resolve("km").ConversionFactorTo(units.Resolve("mile")), 9));
    }

    [Fact]
    public void Units_milli_prefix_on_a_unit_after_metre()
    {
        var units = new UnitRegistry();
        // "ms" resolves to a thousandth of "s".
        Assert.Equal(0.001m, units.Resolve("ms").ConversionFactorTo(units.Resolve("s")));
    }

    [Fact]
    public void NumberFormatter_fixed_and_scientific()
    {
        // Fix with 2 decimals, HalfUp, '.' as decimal and ',' grouping in threes: 1234.5678
        // becomes 1,234.57.
        var fix = new NumberFormatConfig(DisplayMode.Fix, 2, RoundingMode.HalfUp, '.', ',', 3, true);
        Assert.Equal("1,234.57", NumberFormatter.Format(1234.5678m, fix));
        var sci = NumberFormatter.FormatRuns(12345m, fix with { Mode = DisplayMode.Sci });
        // In Sci, 12345 becomes the runs 1.2345, " × 10" and 4; the next line checks the exponent
        // flag on the second run.
        Assert.Equal(new[] { "1.2345", " × 10", "4" }, sci.Select(r => r.Text));
        Assert.True(sci[1].IsExponent);
    }

    [Fact]
    public void Cas_negated_symbolic_power_cancels_against_its_reciprocal()
    {
        var n = B.Symbol("n");
        // −(x^n)·x^(−n) collapses to −1 even though n is symbolic.
        Assert.Equal(B.Integer(-1), B.Product(B.Negate(B.Power(X, n)), B.Power(X, B.Negate(n))));
    }

    [Fact]
    public void Cas_limit_of_zero_over_a_symbolic_constant_is_zero()
    {
        var overXPlusA = B.Product(X, B.Power(B.Sum(X, B.Symbol("a")), B.Integer(-1)));
        // x/(x + a) at x → 0 gives 0/a, which is 0 for a symbolic a.
        Assert.Equal(B.Integer(0), CasOperations.Limit(overXPlusA, "x", new CasLimit.Target.Finite(B.Integer(0))));
    }

    [Fact]
    public void Cas_solve_finds_roots_when_a_middle_coefficient_has_its_own_denominator()
    {
        // x^2 - 5/2·x + 1 = (x - 2)(x - 1/2)
        var poly = B.Sum(B.Power(X, B.Integer(2)), B.Scale(new System.Numerics.BigRational(-5, 2), X), B.Integer(1));
        // The array comparison checks order: 1/2 comes before 2.
        Assert.Equal(new CasExpression[] { B.Rational(new System.Numerics.BigRational(1, 2)), B.Integer(2) }, CasOperations.Solve(poly, "x"));
    }

    [Fact]
    public void NumberFormatter_fix_half_down_and_up_at_the_top_of_the_decimal_range()
    {
        var fix = new NumberFormatConfig(DisplayMode.Fix, 2, RoundingMode.HalfDown, '.', ',', 3, true);
        const string max = "79,228,162,514,264,337,593,543,950,335.00";
        // decimal.MaxValue is whole, so Fix only appends ".00"; neither HalfDown nor Up rounding
        // pushes it past the range.
        Assert.Equal(max, NumberFormatter.Format(decimal.MaxValue, fix));
        Assert.Equal(max, NumberFormatter.Format(decimal.MaxValue, fix with { Rounding = RoundingMode.Up }));
    }
}
