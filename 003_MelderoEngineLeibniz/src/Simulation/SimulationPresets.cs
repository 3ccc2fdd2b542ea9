using System.Collections.Generic;

namespace Meldero.Engine.Leibniz.Simulation;

public static class SimulationPresets
{
    /// <summary>
    /// Heads carries value 1 and tails 0, so a sum of values equals the number of heads; the two
    /// weights always add to 1.
    /// </summary>
    public static ExperimentSpec Coins(int count, DerivedQuantity derived = DerivedQuantity.CountOfTarget, decimal headProbability = 0.5m)
        => ExperimentSpec.Categorical(
            [ new Category("H", 1, headProbability), new Category("T", 0, 1 - headProbability) ],
            count, derived, targetLabel: "H");
    public static ExperimentSpec Dice(
        int count, int sides, DerivedQuantity derived = DerivedQuantity.Sum)
    {
        // Every face gets weight 1, so all faces are equally likely; face f has label and value f.
        var faces = new List<Category>(sides);
        for (int f = 1; f <= sides; f++)
            faces.Add(new Category(f.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                   f, 1));
        return ExperimentSpec.Categorical(faces, count, derived);
    }

    /// <summary>
    /// A custom die given by its face values (e.g. [0,0,1,2,3,3]).
    /// </summary>
    public static ExperimentSpec CustomDie(
        IReadOnlyList<decimal> faces, int count,
        DerivedQuantity derived = DerivedQuantity.Sum)
    {
        var cats = new List<Category>(faces.Count);
        // Repeated face values stay separate categories, so a value listed twice is twice as
        // likely.
        foreach (var v in faces)
            cats.Add(new Category(v.ToString(System.Globalization.CultureInfo.InvariantCulture), v, 1));
        return ExperimentSpec.Categorical(cats, count, derived);
    }

    /// <summary>
    /// A spinner: a wheel divided into named sectors with optional unequal
    /// areas (e.g. 270°, 90°).
    /// </summary>
    public static ExperimentSpec Spinner(
        IReadOnlyList<Category> sectors, int count = 1,
        DerivedQuantity derived = DerivedQuantity.RawTuple)
        => ExperimentSpec.Categorical(sectors, count, derived);

    /// <summary>
    /// A random integer from [a, b], uniform by default.
    /// </summary>
    public static ExperimentSpec RandomInteger(int a, int b, int count = 1, DerivedQuantity derived = DerivedQuantity.RawTuple)
    {
        // Reversed bounds are swapped rather than rejected, so RandomInteger(6, 1) gives the same
        // faces as RandomInteger(1, 6).
        if (b < a) (a, b) = (b, a);
        // The range is inclusive, so there are b - a + 1 values, e.g. 6 for [1, 6]; a very wide
        // range makes one Category per value.
        var vals = new List<Category>(b - a + 1);
        for (int v = a; v <= b; v++)
            vals.Add(new Category(v.ToString(System.Globalization.CultureInfo.InvariantCulture), v, 1));
        return ExperimentSpec.Categorical(vals, count, derived);
    }

    /// <summary>
    /// Marbles/balls drawn from an urn.
    /// </summary>
    public static ExperimentSpec Marbles(
        IReadOnlyList<UrnItem> marbles, int draws, bool withReplacement,
        DerivedQuantity derived = DerivedQuantity.RawTuple, string? target = null)
        => ExperimentSpec.Urn(marbles, draws, withReplacement, derived, target);

    /// <summary>
    /// A Galton board with a given number of pin rows.
    /// </summary>
    public static ExperimentSpec GaltonBoard(int rows,
        decimal rightProbability = 0.5m)
        => ExperimentSpec.Categorical(
            [ new Category("R", 1, rightProbability),
              new Category("L", 0, 1 - rightProbability) ],
            rows, DerivedQuantity.CountOfTarget, "R");
}
