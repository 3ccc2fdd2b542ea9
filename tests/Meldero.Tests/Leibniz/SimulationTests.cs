/*
 * Runs the one-coin preset twice with the same seed and compares the outcome counts to show the
 * runs repeat exactly. It then checks the observed heads frequency against a loose band, and the
 * exact theoretical probability as a BigInteger fraction.
 */
using System.Numerics;
using Meldero.Engine.Leibniz.Simulation;
using Xunit;

namespace Meldero.Tests.Leibniz;

public class SimulationTests
{
    [Fact]
    public void SeededCoinRunRepeatsAndTheoryGivesOneHalf()
    {
        var spec = SimulationPresets.Coins(1);
        var snapshot = SimulationEngine.Snapshot(SimulationEngine.Run(spec, new RunOptions(1000, Seed: 7)).Value);
        var again = SimulationEngine.Snapshot(SimulationEngine.Run(spec, new RunOptions(1000, Seed: 7)).Value);

        Assert.Equal(1000, snapshot.Trials);
        // Equal counts under seed 7 show the run depends only on the spec and the seed.
        Assert.Equal(snapshot.Outcomes.Select(o => o.Count), again.Outcomes.Select(o => o.Count));
        var heads = snapshot.Outcomes.Single(o => o.Value == 1m);
        // A band of 0.4 to 0.6 over 1000 trials tolerates sampling spread.
        Assert.InRange(heads.RelativeFrequency, 0.4m, 0.6m);

        var p = SimulationEngine.Theory(spec).Value.Pmf.Single(o => o.Outcome == 1m).Probability;
        // The probability is an exact fraction, so 1/2 is checked as numerator 1 and denominator
        // 2, not as a rounded decimal.
        Assert.Equal((BigInteger.One, new BigInteger(2)), (p.Numerator, p.Denominator));
    }
}
