/*
 * Holds the fixed error codes and source name for simulation validation, and builds EngineError
 * values from a code plus named detail slots. The engine's validators pass one of these constants
 * to Of together with key/value pairs such as counts, labels and caps.
 */
namespace Meldero.Engine.Leibniz.Simulation;

/// <summary>Error-code literals for Simulation validation.</summary>
internal static class SimulationErrors
{
    public const string Source = "leibniz.simulation";

    public const string ExtendNonPositive = "E3601-SIM-EXTEND-NONPOSITIVE";
    public const string TrialsOverCap = "E3602-SIM-TRIALS-OVER-CAP";
    public const string DrawsNonPositive = "E3603-SIM-DRAWS-NONPOSITIVE";
    public const string NoCategories = "E3604-SIM-NO-CATEGORIES";
    public const string NegativeWeight = "E3605-SIM-NEGATIVE-WEIGHT";
    public const string WeightNonPositive = "E3606-SIM-WEIGHT-NONPOSITIVE";
    public const string NoItems = "E3607-SIM-NO-ITEMS";
    public const string NegativeCount = "E3608-SIM-NEGATIVE-COUNT";
    public const string CountNonPositive = "E3609-SIM-COUNT-NONPOSITIVE";
    public const string DrawExceedsUrn = "E3610-SIM-DRAW-EXCEEDS-URN";
    public const string TargetRequired = "E3611-SIM-TARGET-REQUIRED";
    public const string TargetAbsent = "E3612-SIM-TARGET-ABSENT";
    public const string EventConflict = "E3613-SIM-EVENT-CONFLICT";
    public const string UnknownVariable = "E3614-SIM-UNKNOWN-VARIABLE";
    public const string UndeclaredVariable = "E3615-SIM-UNDECLARED-VARIABLE";
    public const string TrialCountBelowMin = "E3616-SIM-TRIALCOUNT-BELOW-MIN";
    public const string TrialCountOverCap = "E3617-SIM-TRIALCOUNT-OVER-CAP";

    // Error codes of the sampling-distribution capability.
    public const string SampleSizeRange = "E3618-SIM-SAMPLE-SIZE-RANGE";
    public const string ReplicationsRange = "E3619-SIM-REPLICATIONS-RANGE";
    public const string ProportionEventRequired = "E3620-SIM-PROPORTION-EVENT-REQUIRED";
    public const string MeanScalarRequired = "E3621-SIM-MEAN-SCALAR-REQUIRED";

    /// <summary>
    /// Slots are copied into the dictionary in order, so a repeated key keeps its last value, and
    /// no slots gives an empty dictionary. The severity is always Error, and Source is attached to
    /// every error.
    /// </summary>
    public static EngineError Of(string code, params (string Key, object Value)[] slots)
    {
        var dict = new Dictionary<string, object>(slots.Length);
        foreach (var (key, value) in slots)
        {
            dict[key] = value;
        }

        return new EngineError(code, ErrorSeverity.Error, dict, Source);
    }
}
