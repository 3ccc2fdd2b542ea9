namespace Meldero.Engine.Leibniz;

/// <summary>Where a value came from, and whether it was served from a stale cache.</summary>
[Meldero.Build.ReactorObfuscation(Exclude = true)]
public sealed record Provenance(string Source, bool StaleCache = false)
{
    /// <summary>A copy of this provenance flagged as stale.</summary>
    public Provenance AsStale() => this with { StaleCache = true };

    /// <summary>The provenance of values produced by the engine itself.</summary>
    public static Provenance None { get; } = new Provenance("leibniz", false);
}

/// <summary>What a run returns: its status, the value (if any), the error (if any) and whether a return was hit.</summary>
public sealed record RunOutcome(
    RunStatus Status,
    Value? Result = null,
    EngineError? Error = null,
    bool Returned = false);
