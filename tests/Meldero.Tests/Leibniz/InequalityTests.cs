/*
 * Tests for the inequality solver. Its results hold the solution intervals with their endpoint
 * values and open flags, the critical points with multiplicities, and a flag for approximate
 * roots.
 */
using Meldero.Engine.Leibniz.Inequalities;
using Xunit;

namespace Meldero.Tests.Leibniz;

public class InequalityTests
{
    [Fact]
    public void QuadraticBelowZeroLiesBetweenItsRoots()
    {
        // x² − 5x + 6 = (x − 2)(x − 3) is below zero only strictly between 2 and 3, so both ends
        // are open and the roots are exact.
        var r = InequalitySolver.SolveQuadratic(1m, -5m, 6m, InequalityOperator.Lt);

        var iv = Assert.Single(r.Value.Intervals);
        Assert.Equal((2m, 3m, true, true), (iv.Lo!.Decimal, iv.Hi!.Decimal, iv.LoOpen, iv.HiOpen));
        Assert.False(r.Value.IsApproximate);
    }

    [Fact]
    public void DoubleRootDoesNotChangeSign()
    {
        // (x - 1)^2 > 0 holds everywhere but at 1.
        var r = InequalitySolver.SolvePolynomial([1m, -2m, 1m], InequalityOperator.Gt, withSteps: true);

        // The coefficients run highest power first: x² − 2x + 1. The two intervals lie on either
        // side of 1, and the root 1 has multiplicity 2.
        Assert.Equal(2, r.Value.Intervals.Count);
        Assert.Equal(2, Assert.Single(r.Value.CriticalPoints).Multiplicity);
    }

    [Fact]
    public void IrrationalRootsAreApproximate()
    {
        var r = InequalitySolver.SolveQuadratic(1m, 0m, -2m, InequalityOperator.Le);

        var iv = Assert.Single(r.Value.Intervals);
        // x² − 2 ≤ 0 gives [−√2, √2]; the roots are irrational, so the result is flagged
        // approximate and checked to 18 places.
        Assert.True(r.Value.IsApproximate);
        Assert.Equal(1.41421356237309504880m, iv.Hi!.Decimal, 18);
        Assert.Equal(-1.41421356237309504880m, iv.Lo!.Decimal, 18);
    }

    [Fact]
    public void NumericSweepIsCutToTheRange()
    {
        var r = InequalitySolver.SolveNumericInRange(Math.Sin, 1m, 6m, InequalityOperator.Gt);

        var iv = Assert.Single(r.Value.Intervals);
        // sin x > 0 over [1, 6] holds from the range start 1, which is closed, up to π.
        Assert.Equal((1m, false), (iv.Lo!.Decimal, iv.LoOpen));
        Assert.Equal((decimal)Math.PI, iv.Hi!.Decimal, 9);
    }
}
